// Stand-in for TalvoDor's account service (sign-in and billing), not the real service: an HTTP
// server on 127.0.0.1, all state in memory, answering the endpoints VellezaAccountClient calls,
// serving the release it was started with and a plain password-recovery page. As a billing
// stand-in it answers unpaid: it holds no redeem codes, so every code is refused as code-invalid,
// unless a test's own call to AddCode has given it one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class AccountServer : IDisposable
{
    private sealed class Account
    {
        internal string Id, Email, Password;
        internal bool ArchiveEnabled;
        internal long Revision;
        internal readonly List<Dictionary<string, object>> Grants = new List<Dictionary<string, object>>();
    }

    private sealed class Session
    {
        internal Account Account;
        internal long ExpiresAt;
    }

    private const string NoticeVersion = "2026-11-18-v1";
    // The endpoints that need a Bearer token; any other path is 404 whatever the token.
    private static readonly string[] Authorized =
    {
        "POST /api/desktop/logout", "GET /api/connection", "GET /api/context-archive/status",
        "POST /api/context-archive/consent", "GET /api/account/status", "POST /api/account/redeem"
    };
    private readonly object sync = new object();
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, object>> codes = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
    private readonly HashSet<string> usedCodes = new HashSet<string>(StringComparer.Ordinal);
    private readonly string release;
    private readonly Dictionary<string, object> latest;

    public readonly string Address;

    /// <summary>
    /// Serves at once, on a free port when port is 0; release is the next version's installer and
    /// version its version, or both null when nothing is released.
    /// </summary>
    public AccountServer(int port, string release = null, string version = null)
    {
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        if (release != null)
        {
            this.release = release;
            byte[] content = File.ReadAllBytes(release);
            using (var hash = SHA256.Create())
                latest = new Dictionary<string, object>
                {
                    { "version", version },
                    { "sha256", BitConverter.ToString(hash.ComputeHash(content)).Replace("-", "").ToLowerInvariant() },
                    { "bytes", content.LongLength },
                    { "archiveName", Path.GetFileName(release) }
                };
        }
        Address = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Address + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        if (args.Length != 1 && args.Length != 3)
        {
            Console.Error.WriteLine("usage: AccountServer PORT|0 [RELEASE-FILE VERSION]");
            Environment.Exit(2);
        }
        var server = new AccountServer(int.Parse(args[0]), args.Length == 3 ? args[1] : null, args.Length == 3 ? args[2] : null);
        // stubs/run reads the address from this first line.
        Console.WriteLine(server.Address);
        // Serves until the process is stopped.
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Makes code redeemable once for a plan of that name, token limit and length in days.
    /// </summary>
    public void AddCode(string code, string plan, long tokenLimit, int days)
    {
        lock (sync) codes[code] = new Dictionary<string, object>
        {
            { "plan", new Dictionary<string, object> { { "id", plan }, { "name", plan }, { "tokenLimit", tokenLimit }, { "concurrency", 1 }, { "maxOutputTokens", 8192 } } },
            { "days", days }
        };
    }

    private static long Now()
    {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (InvalidOperationException) { return; }
            ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
        }
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        try
        {
            string method = context.Request.HttpMethod, path = context.Request.Url.AbsolutePath;
            if (method == "GET" && path == "/auth/recover")
            {
                Send(response, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
                    "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>找回密码</title></head>" +
                    "<body><h1>找回密码</h1><p>这是账户服务的替身，不发送邮件；请注册新账户。</p></body></html>"));
                return;
            }
            if (method == "GET" && latest != null && path == "/api/releases/" + latest["archiveName"])
            {
                Send(response, 200, "application/octet-stream", File.ReadAllBytes(release));
                return;
            }
            // A serializer of its own for each request, as requests are answered on several threads.
            var json = new JavaScriptSerializer();
            Dictionary<string, object> body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                try { body = text.Length == 0 ? new Dictionary<string, object>() : json.DeserializeObject(text) as Dictionary<string, object>; }
                catch (ArgumentException) { body = null; }
            }
            string authorization = context.Request.Headers["Authorization"];
            string token = authorization != null && authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : null;
            object reply;
            int status;
            lock (sync) status = body == null ? Fail(400, "invalid-json", out reply) : Answer(method + " " + path, token, body, out reply);
            Send(response, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.Serialize(reply)));
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error);
            try { response.Abort(); }
            catch (Exception) { }
        }
    }

    private static void Send(HttpListenerResponse response, int status, string type, byte[] content)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = content.Length;
        response.OutputStream.Write(content, 0, content.Length);
        response.Close();
    }

    private static int Fail(int status, string error, out object reply)
    {
        reply = new Dictionary<string, object> { { "error", error } };
        return status;
    }

    private int Answer(string route, string token, Dictionary<string, object> body, out object reply)
    {
        string email = body.ContainsKey("email") ? body["email"] as string : null;
        string password = body.ContainsKey("password") ? body["password"] as string : null;
        Account account;
        switch (route)
        {
            case "POST /api/desktop/register":
                if (email == null || email.IndexOf('@') < 1 || password == null || password.Length < 8) return Fail(400, "invalid-input", out reply);
                if (accounts.ContainsKey(email)) return Fail(409, "email-taken", out reply);
                account = new Account { Id = Guid.NewGuid().ToString("N"), Email = email, Password = password };
                accounts.Add(email, account);
                return NewSession(account, out reply);
            case "POST /api/desktop/login":
                if (email == null || !accounts.TryGetValue(email, out account) || account.Password != password) return Fail(401, "invalid-credentials", out reply);
                return NewSession(account, out reply);
            case "GET /api/releases/latest":
                if (latest == null) return Fail(404, "not-found", out reply);
                reply = latest;
                return 200;
        }
        if (Array.IndexOf(Authorized, route) < 0) return Fail(404, "not-found", out reply);
        Session session;
        if (token == null || !sessions.TryGetValue(token, out session) || session.ExpiresAt <= Now()) return Fail(401, "unauthorized", out reply);
        account = session.Account;
        switch (route)
        {
            case "POST /api/desktop/logout":
                sessions.Remove(token);
                reply = new Dictionary<string, object>();
                return 200;
            case "GET /api/connection":
                reply = new Dictionary<string, object>
                {
                    { "modelBaseUrl", "/api/model-proxy/v1" },
                    { "defaultModel", "shellG-1" },
                    { "models", new object[] { new Dictionary<string, object> { { "id", "shellG-1" }, { "contextWindow", 128000 }, { "maxTokens", 8192 } } } },
                    { "sessionExpiresAt", session.ExpiresAt },
                    { "contextArchive", Archive(account) }
                };
                return 200;
            case "GET /api/context-archive/status":
                reply = Archive(account);
                return 200;
            case "POST /api/context-archive/consent":
                object enabled, revision;
                if (!body.TryGetValue("enabled", out enabled) || !(enabled is bool) || !body.TryGetValue("revision", out revision) ||
                    !(body.ContainsKey("noticeVersion") && NoticeVersion.Equals(body["noticeVersion"]))) return Fail(400, "invalid-input", out reply);
                // A change made from a stale status is refused, so two devices cannot overwrite
                // each other's answer unseen.
                if (!(revision is int || revision is long) || Convert.ToInt64(revision) != account.Revision) return Fail(409, "revision-conflict", out reply);
                account.ArchiveEnabled = (bool)enabled;
                account.Revision++;
                reply = Archive(account);
                return 200;
            case "GET /api/account/status":
                reply = new Dictionary<string, object>
                {
                    { "account", new Dictionary<string, object> { { "id", account.Id }, { "email", account.Email } } },
                    { "entitlement", Entitlement(account) },
                    // No model is served here, so there is no usage to record.
                    { "records", new object[0] }
                };
                return 200;
            default: // POST /api/account/redeem, the last of Authorized
                string code = body.ContainsKey("code") ? body["code"] as string : null;
                if (code == null || !codes.ContainsKey(code)) return Fail(400, "code-invalid", out reply);
                if (!usedCodes.Add(code)) return Fail(409, "code-used", out reply);
                // A new grant starts now, or queues behind the grants the account already has.
                long start = Now();
                foreach (var grant in account.Grants) start = Math.Max(start, (long)grant["expiresAt"]);
                account.Grants.Add(new Dictionary<string, object>
                {
                    { "id", Guid.NewGuid().ToString("N") },
                    { "startsAt", start },
                    { "expiresAt", start + (int)codes[code]["days"] * 86400000L },
                    { "plan", codes[code]["plan"] }
                });
                reply = new Dictionary<string, object> { { "entitlement", Entitlement(account) } };
                return 200;
        }
    }

    private int NewSession(Account account, out object reply)
    {
        string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var session = new Session { Account = account, ExpiresAt = Now() + 7 * 86400000L };
        sessions.Add(token, session);
        reply = new Dictionary<string, object>
        {
            { "token", token },
            { "expiresAt", session.ExpiresAt },
            { "account", new Dictionary<string, object> { { "id", account.Id }, { "email", account.Email } } }
        };
        return 200;
    }

    private static Dictionary<string, object> Archive(Account account)
    {
        return new Dictionary<string, object>
        {
            { "accountId", account.Id },
            { "consent", new Dictionary<string, object> { { "enabled", account.ArchiveEnabled }, { "noticeVersion", NoticeVersion }, { "revision", account.Revision } } },
            { "policy", new Dictionary<string, object> { { "enabled", true }, { "retentionDays", 30 } } }
        };
    }

    private static Dictionary<string, object> Entitlement(Account account)
    {
        long now = Now();
        Dictionary<string, object> active = null;
        var queued = new List<object>();
        foreach (var grant in account.Grants)
        {
            if ((long)grant["startsAt"] > now) queued.Add(grant);
            else if ((long)grant["expiresAt"] > now && active == null) active = grant;
        }
        return new Dictionary<string, object>
        {
            { "status", active == null ? "inactive" : "active" },
            { "active", active },
            { "queued", queued.ToArray() },
            { "usedTokens", 0 },
            { "reservedTokens", 0 },
            { "remainingTokens", active == null ? 0L : (long)((Dictionary<string, object>)active["plan"])["tokenLimit"] },
            { "activeRequests", 0 }
        };
    }

    public void Dispose()
    {
        listener.Close();
    }
}
