/*
 * Wraps a JSON-over-HTTP account service for a desktop client. It handles sign-in or registration,
 * fetching the single allowed model connection, context-archive consent, account status and code
 * redemption, logout, and release lookup. Each network call goes through Request, which builds one
 * HttpWebRequest against Server, ties it to a cancellation token, and maps HTTP failures to
 * VellezaAccountException or, for account panel calls, to VellezaAccountPanelException codes.
 * Responses are read with a size cap, parsed into string-keyed dictionaries, and checked field by
 * field by Text, Number, Map and the Panel helpers, any of which throws the shared
 * invalid-response exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal sealed class VellezaAccountClient
{
    /// <summary>
    /// Caps both the body that ResponseText reads and the serializer's MaxJsonLength; 1048576 bytes
    /// is 1 MiB.
    /// </summary>
    private const int MaximumResponseBytes = 1048576;
    /// <summary>
    /// The normalized origin with no trailing slash; request paths beginning with '/' are appended
    /// to it directly.
    /// </summary>
    internal readonly string Server;
    /// <summary>
    /// Overall deadline for the linked-token calls (archive consent and account panel), separate
    /// from the per-request socket timeouts set in Request.
    /// </summary>
    private readonly int accountRequestTimeoutMilliseconds;

    /// <summary>
    /// Only an absolute http or https URL with no user info, query or fragment is accepted, since
    /// request paths are concatenated onto it.
    /// </summary>
    internal VellezaAccountClient(string server, int accountRequestTimeoutMilliseconds = 12000)
    {
        if (accountRequestTimeoutMilliseconds <= 0) { throw new ArgumentOutOfRangeException("accountRequestTimeoutMilliseconds"); }
        this.accountRequestTimeoutMilliseconds = accountRequestTimeoutMilliseconds;
        Uri origin;
        if (!Uri.TryCreate(server, UriKind.Absolute, out origin) ||
            origin.Scheme != "http" && origin.Scheme != "https" ||
            origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0)
        {
            throw new VellezaAccountException("账户服务地址配置无效，请联系管理员。", false);
        }
        Server = origin.AbsoluteUri.TrimEnd('/');
        // This changes the process-wide ServicePointManager setting, so it affects every web
        // request in the process, not only this client's.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Unix epoch milliseconds in UTC, the unit of every expiry and timestamp compared in this
    /// class.
    /// </summary>
    internal static long NowMilliseconds()
    {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }

    /// <summary>
    /// Posts the credentials to the register or login endpoint and builds a session from the
    /// top-level token and expiresAt plus the nested account id and email. Any missing or malformed
    /// field throws, and ValidateSession then runs, so the caller never receives a session that
    /// ValidateSession would reject at the moment of return.
    /// </summary>
    internal VellezaAccountSession Authenticate(string email, string password, bool register, System.Threading.CancellationToken cancellation)
    {
        string path = register ? "/api/desktop/register" : "/api/desktop/login";
        var body = new Dictionary<string, object> { { "email", email }, { "password", password } };
        Dictionary<string, object> response = Request(path, "POST", null, body, cancellation);
        Dictionary<string, object> account = Map(response, "account");
        var session = new VellezaAccountSession
        {
            Token = Text(response, "token"),
            Id = Text(account, "id"),
            Email = Text(account, "email"),
            ExpiresAt = Number(response, "expiresAt")
        };
        ValidateSession(session);
        return session;
    }

    /// <summary>
    /// Accepts the connection only if it matches exactly what this client supports: base path
    /// "/api/model-proxy/v1", default model "shellG-1", and a models array of one entry with that
    /// id. The entry is rebuilt rather than passed through, so only the id, a fixed name, fixed
    /// input kinds and optional positive contextWindow and maxTokens reach the caller.
    /// </summary>
    internal VellezaCloudConnection Connect(VellezaAccountSession session, System.Threading.CancellationToken cancellation)
    {
        ValidateSession(session);
        Dictionary<string, object> response = Request("/api/connection", "GET", session.Token, null, cancellation);
        string modelBaseUrl = Text(response, "modelBaseUrl");
        if (modelBaseUrl != "/api/model-proxy/v1") { throw InvalidResponse(); }
        string defaultModel = Text(response, "defaultModel");
        if (defaultModel != "shellG-1") { throw InvalidResponse(); }
        object rawModels;
        if (!response.TryGetValue("models", out rawModels)) { throw InvalidResponse(); }
        object[] modelItems = rawModels as object[];
        // Exactly one model item is required; any other count, including an empty array, is
        // invalid.
        if (modelItems == null || modelItems.Length != 1) { throw InvalidResponse(); }
        var models = new List<object>();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (object item in modelItems)
        {
            Dictionary<string, object> model = item as Dictionary<string, object>;
            if (model == null) { throw InvalidResponse(); }
            string identifier = Text(model, "id");
            if (identifier != "shellG-1") { throw InvalidResponse(); }
            // With one item the duplicate check cannot fire, but the set is also what the
            // default-model check below consults.
            if (!identifiers.Add(identifier)) { throw InvalidResponse(); }
            var normalized = new Dictionary<string, object> { { "id", identifier }, { "name", "shellG-1" }, { "input", new[] { "text", "image" } } };
            foreach (string key in new[] { "contextWindow", "maxTokens" })
            {
                // Absent limits are omitted; present ones must be whole numbers from 1 to
                // int.MaxValue, so 0 or 3000000000 fails.
                if (model.ContainsKey(key))
                {
                    long value = Number(model, key);
                    if (value < 1 || value > int.MaxValue) { throw InvalidResponse(); }
                    normalized.Add(key, value);
                }
            }
            models.Add(normalized);
        }
        long remoteExpiry = Number(response, "sessionExpiresAt");
        if (!identifiers.Contains(defaultModel) || remoteExpiry <= NowMilliseconds()) { throw InvalidResponse(); }
        var connection = new VellezaCloudConnection
        {
            ModelBaseUrl = Server + modelBaseUrl,
            DefaultModel = defaultModel,
            Models = models.ToArray(),
            ExpiresAt = Math.Min(session.ExpiresAt, remoteExpiry)
        };
        // Archive stays null when the server omits contextArchive; when present, it must name the
        // same account or the whole connection fails.
        if (response.ContainsKey("contextArchive"))
        {
            connection.Archive = ParseArchivePermission(Map(response, "contextArchive"), session.Id);
        }
        return connection;
    }

    /// <summary>
    /// Requires a current permission read for this same account. It sends the desired flag with
    /// that permission's noticeVersion and revision, then re-reads status, so the returned object
    /// reflects what the server stored rather than the requested value. Both requests share one
    /// deadline of accountRequestTimeoutMilliseconds.
    /// </summary>
    internal VellezaArchivePermission SetArchivePermission(VellezaAccountSession session, bool enabled, VellezaArchivePermission current, System.Threading.CancellationToken cancellation)
    {
        ValidateSession(session);
        if (current == null || !String.Equals(current.AccountId, session.Id, StringComparison.Ordinal)) { throw InvalidResponse(); }
        using (var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
            linked.CancelAfter(accountRequestTimeoutMilliseconds);
            try {
                // A 409 on this path is turned by Request into a message saying the setting was
                // changed on another device.
                Request("/api/context-archive/consent", "POST", session.Token, new { enabled, noticeVersion = current.NoticeVersion, revision = current.Revision }, linked.Token);
                return ParseArchivePermission(Request("/api/context-archive/status", "GET", session.Token, null, linked.Token), session.Id);
            } catch (OperationCanceledException) {
                cancellation.ThrowIfCancellationRequested();
                throw new VellezaAccountException("留档设置暂未确认，请重新连接后核对。", false);
            }
        }
    }

    /// <summary>
    /// The accountId must match with ordinal comparison, and both enabled flags must be real JSON
    /// booleans, not strings or numbers. An unrecognized noticeVersion raises its own message
    /// rather than invalid-response.
    /// </summary>
    private static VellezaArchivePermission ParseArchivePermission(Dictionary<string, object> value, string accountId)
    {
        if (!String.Equals(Text(value, "accountId"), accountId, StringComparison.Ordinal)) { throw InvalidResponse(); }
        Dictionary<string, object> consent = Map(value, "consent"), policy = Map(value, "policy");
        object enabledObject, policyEnabledObject;
        if (!consent.TryGetValue("enabled", out enabledObject) || !(enabledObject is bool) ||
            !policy.TryGetValue("enabled", out policyEnabledObject) || !(policyEnabledObject is bool)) { throw InvalidResponse(); }
        string noticeVersion = Text(consent, "noticeVersion");
        if (noticeVersion != "2026-11-18-v1") { throw new VellezaAccountException("留档说明已更新，请先更新客户端。", false); }
        // Besides the range checks below, PanelNumber caps both values at 9007199254740991, the
        // largest integer a double holds exactly.
        long revision = PanelNumber(consent, "revision"), retentionDays = PanelNumber(policy, "retentionDays");
        if (revision < 0 || retentionDays < 0 || retentionDays > 36500) { throw InvalidResponse(); }
        return new VellezaArchivePermission { AccountId = accountId, Enabled = (bool)enabledObject, PolicyEnabled = (bool)policyEnabledObject, Revision = revision, RetentionDays = retentionDays, NoticeVersion = noticeVersion };
    }

    /// <summary>
    /// A failure flagged RequiresLogin, such as a 401 or 403, is swallowed so that logout still
    /// completes with an already-rejected token; other failures propagate.
    /// </summary>
    internal void Logout(VellezaAccountSession session, System.Threading.CancellationToken cancellation)
    {
        try {
            Request("/api/desktop/logout", "POST", session.Token, new Dictionary<string, object>(), cancellation);
        } catch (VellezaAccountException error) {
            if (!error.RequiresLogin) { throw; }
        }
    }

    /// <summary>
    /// Loads status through AccountRequest and reshapes it into anonymous objects for the panel.
    /// The account id must equal the session id, at most 30 records are accepted, each status must
    /// be one of five known values, and estimated must be a real boolean. Field failures inside the
    /// try become a panel invalid-response.
    /// </summary>
    internal Dictionary<string, object> AccountStatus(VellezaAccountSession session, System.Threading.CancellationToken cancellation)
    {
        var response = AccountRequest(session, "status", null, cancellation);
        try {
            var account = Map(response, "account");
            string accountId = PanelText(account, "id", 256);
            if (!String.Equals(accountId, session.Id, StringComparison.Ordinal)) { throw InvalidResponse(); }
            object[] rawRecords = PanelArray(response, "records", 30);
            var records = new List<object>();
            foreach (object raw in rawRecords)
            {
                var record = raw as Dictionary<string, object>;
                if (record == null) { throw InvalidResponse(); }
                string status = PanelText(record, "status", 20);
                if (Array.IndexOf(new[] { "reserved", "success", "failed", "cancelled", "expired" }, status) < 0) { throw InvalidResponse(); }
                object estimatedObject;
                if (!record.TryGetValue("estimated", out estimatedObject) || !(estimatedObject is bool)) { throw InvalidResponse(); }
                records.Add(new { startedAt = PanelTimestamp(record, "startedAt"), status, inputTokens = PanelNumber(record, "inputTokens"), outputTokens = PanelNumber(record, "outputTokens"), imageCount = PanelNumber(record, "imageCount"), estimated = (bool)estimatedObject });
            }
            // The result carries only validated fields; email is capped at 320 characters, and the
            // entitlement passes through CustomerEntitlement.
            return new Dictionary<string, object> { { "account", new { id = accountId, email = PanelText(account, "email", 320) } }, { "entitlement", CustomerEntitlement(Map(response, "entitlement")) }, { "records", records.ToArray() } };
        } catch (VellezaAccountException) { throw new VellezaAccountPanelException("invalid-response", false, 0); }
    }

    /// <summary>
    /// A malformed success response becomes invalid-response with the second flag true, whereas
    /// AccountStatus passes false for the same case.
    /// </summary>
    internal Dictionary<string, object> Redeem(VellezaAccountSession session, string code, System.Threading.CancellationToken cancellation)
    {
        var response = AccountRequest(session, "redeem", new Dictionary<string, object> { { "code", code } }, cancellation);
        try { return new Dictionary<string, object> { { "entitlement", CustomerEntitlement(Map(response, "entitlement")) } }; }
        catch (VellezaAccountException) { throw new VellezaAccountPanelException("invalid-response", true, 0); }
    }

    /// <summary>
    /// Needs no session. The version and byte count are checked only by Text and Number; the hash
    /// and name get the stricter patterns below.
    /// </summary>
    internal VellezaVerifiedRelease LatestRelease(System.Threading.CancellationToken cancellation)
    {
        Dictionary<string, object> response = Request("/api/releases/latest", "GET", null, null, cancellation);
        string sha256 = Text(response, "sha256"), archiveName = Text(response, "archiveName");
        // The archive name becomes both a URL segment and a file name under the updates folder, so
        // only a bare name passes, never a path or "..".
        if (!System.Text.RegularExpressions.Regex.IsMatch(sha256, "^[0-9a-fA-F]{64}$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(archiveName, "^[A-Za-z0-9][A-Za-z0-9._-]*$")) { throw InvalidResponse(); }
        return new VellezaVerifiedRelease { Version = Text(response, "version"), Sha256 = sha256, Bytes = Number(response, "bytes"), ArchiveName = archiveName };
    }

    /// <summary>
    /// Shared path for the panel calls: action "status" maps to GET /api/account/status, anything
    /// else to POST /api/account/redeem. Passing action as panelAction makes Request throw panel
    /// exceptions for HTTP errors. A bad session becomes "unauthorized" when it requires login and
    /// "invalid-response" otherwise, both before any network traffic.
    /// </summary>
    private Dictionary<string, object> AccountRequest(VellezaAccountSession session, string action, object body, System.Threading.CancellationToken cancellation)
    {
        try { ValidateSession(session); }
        catch (VellezaAccountException error) { throw new VellezaAccountPanelException(error.RequiresLogin ? "unauthorized" : "invalid-response", false, 0); }
        using (var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
        // The deadline covers the whole request, including reading the body.
        linked.CancelAfter(accountRequestTimeoutMilliseconds);
        try {
            Dictionary<string, object> response = Request(action == "status" ? "/api/account/status" : "/api/account/redeem", action == "status" ? "GET" : "POST", session.Token, body, linked.Token, action);
            // A response that finished just as the deadline fired is still discarded as
            // unavailable.
            linked.Token.ThrowIfCancellationRequested();
            return response;
        } catch (OperationCanceledException) {
            cancellation.ThrowIfCancellationRequested();
            throw new VellezaAccountPanelException("unavailable", action == "redeem", 0);
        } catch (VellezaAccountException) {
            cancellation.ThrowIfCancellationRequested();
            throw new VellezaAccountPanelException(linked.IsCancellationRequested ? "unavailable" : "invalid-response", action == "redeem", 0);
        } catch (IOException) {
            cancellation.ThrowIfCancellationRequested();
            throw new VellezaAccountPanelException("unavailable", action == "redeem", 0);
        }}
    }

    /// <summary>
    /// Status must be inactive, active or exhausted. The active key must exist but may hold null.
    /// At most 24 queued grants are allowed, and the four counters must be non-negative whole
    /// numbers.
    /// </summary>
    private static object CustomerEntitlement(Dictionary<string, object> value)
    {
        string status = PanelText(value, "status", 20);
        if (Array.IndexOf(new[] { "inactive", "active", "exhausted" }, status) < 0) { throw InvalidResponse(); }
        object activeObject;
        if (!value.TryGetValue("active", out activeObject)) { throw InvalidResponse(); }
        object active = activeObject == null ? null : CustomerGrant(activeObject);
        var queued = new List<object>();
        foreach (object grant in PanelArray(value, "queued", 24)) { queued.Add(CustomerGrant(grant)); }
        return new { status, active, queued = queued.ToArray(), usedTokens = PanelNumber(value, "usedTokens"), reservedTokens = PanelNumber(value, "reservedTokens"), remainingTokens = PanelNumber(value, "remainingTokens"), activeRequests = PanelNumber(value, "activeRequests") };
    }

    /// <summary>
    /// Each grant needs a plan object, an expiry strictly after its start, and a non-zero token
    /// limit, concurrency and output limit; startsAt 1000 with expiresAt 1000 fails.
    /// </summary>
    private static object CustomerGrant(object raw)
    {
        var value = raw as Dictionary<string, object>;
        if (value == null) { throw InvalidResponse(); }
        var plan = Map(value, "plan");
        long start = PanelTimestamp(value, "startsAt"), end = PanelTimestamp(value, "expiresAt");
        long tokenLimit = PanelNumber(plan, "tokenLimit"), concurrency = PanelNumber(plan, "concurrency"), outputLimit = PanelNumber(plan, "maxOutputTokens");
        if (end <= start || tokenLimit == 0 || concurrency == 0 || outputLimit == 0) { throw InvalidResponse(); }
        return new { id = PanelText(value, "id", 256), startsAt = start, expiresAt = end, plan = new { id = PanelText(plan, "id", 256), name = PanelText(plan, "name", 160), tokenLimit, concurrency, maxOutputTokens = outputLimit } };
    }

    /// <summary>
    /// Adds a per-field length limit and rejects every control character, not just the CR, LF and
    /// NUL that Text refuses; a tab, for example, fails here.
    /// </summary>
    private static string PanelText(Dictionary<string, object> value, string key, int maximum)
    {
        string text = Text(value, key);
        if (text.Length > maximum) { throw InvalidResponse(); }
        foreach (char character in text) { if (Char.IsControl(character)) { throw InvalidResponse(); } }
        return text;
    }

    /// <summary>
    /// Limits values to 9007199254740991, the largest integer a double represents exactly, on top
    /// of Number's non-negative whole-number rule.
    /// </summary>
    private static long PanelNumber(Dictionary<string, object> value, string key)
    {
        long number = Number(value, key);
        if (number > 9007199254740991L) { throw InvalidResponse(); }
        return number;
    }

    /// <summary>
    /// Adds an upper bound of 8640000000000000 on epoch-millisecond fields.
    /// </summary>
    private static long PanelTimestamp(Dictionary<string, object> value, string key)
    {
        long number = PanelNumber(value, key);
        if (number > 8640000000000000L) { throw InvalidResponse(); }
        return number;
    }

    /// <summary>
    /// A missing key, a non-array value, or more than maximum elements all fail; an empty array
    /// passes.
    /// </summary>
    private static object[] PanelArray(Dictionary<string, object> value, string key, int maximum)
    {
        object raw;
        object[] array = value.TryGetValue(key, out raw) ? raw as object[] : null;
        if (array == null || array.Length > maximum) { throw InvalidResponse(); }
        return array;
    }

    /// <summary>
    /// Redirects are not followed. Cancelling the token aborts the request, which surfaces as a
    /// WebException that the catch turns back into OperationCanceledException. With panelAction
    /// set, failures become panel exceptions; otherwise they become user-facing account exceptions
    /// chosen by status and path.
    /// </summary>
    private Dictionary<string, object> Request(string path, string method, string token, object body, System.Threading.CancellationToken cancellation, string panelAction = null)
    {
        cancellation.ThrowIfCancellationRequested();
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Server + path);
        request.Method = method;
        request.AllowAutoRedirect = false;
        // These socket timeouts stay fixed regardless of accountRequestTimeoutMilliseconds; a
        // linked-token deadline can end the request earlier.
        request.Timeout = 12000;
        request.ReadWriteTimeout = 12000;
        request.Accept = "application/json";
        if (token != null) { request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + token; }
        // Disposed in finally, so the token stops referencing this request once the call ends.
        System.Threading.CancellationTokenRegistration registration = cancellation.Register(request.Abort);
        try {
            if (body != null)
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Json().Serialize(body));
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream()) { stream.Write(bytes, 0, bytes.Length); }
                // Zeroes the serialized body bytes after sending; for login and register they
                // contain the password.
                Array.Clear(bytes, 0, bytes.Length);
            }
            using (var response = (System.Net.HttpWebResponse)request.GetResponse())
            {
                int status = (int)response.StatusCode;
                // HttpWebRequest raises WebException for 4xx and 5xx, so this check mainly rejects
                // unfollowed 3xx responses.
                if (status < 200 || status >= 300)
                {
                    if (panelAction != null) { throw new VellezaAccountPanelException("unavailable", panelAction == "redeem", 0); }
                    throw new VellezaAccountException("账户服务拒绝了请求，请联系管理员。", false);
                }
                string text = ResponseText(response);
                // Logout may answer with an empty body; every other path must return a JSON
                // object.
                if (text.Length == 0 && path == "/api/desktop/logout") { return new Dictionary<string, object>(); }
                return Parse(text);
            }
        } catch (System.Net.WebException error) {
            // An abort caused by cancellation becomes OperationCanceledException here instead of a
            // network message.
            cancellation.ThrowIfCancellationRequested();
            // error.Response is null when no response arrived, which gives status 0 and the
            // generic connection message below.
            using (var response = error.Response as System.Net.HttpWebResponse) {
                if (panelAction != null) { throw PanelFailure(response, panelAction == "redeem"); }
                int status = response == null ? 0 : (int)response.StatusCode;
                // Archive paths get their own messages, and only a 401 flags the error as
                // requiring login; a 403 does not.
                if (path.StartsWith("/api/context-archive/", StringComparison.Ordinal)) {
                    throw new VellezaAccountException(status == 409 ? "留档设置已在其他设备修改，请重新连接后核对。" : status == 401 || status == 403 ? "留档授权暂不可用，请重新登录后核对。" : "无法确认云端留档设置，请检查网络后重试。", status == 401);
                }
                // Outside /api/connection, a 401 or 403 uses the credential wording whatever the
                // path; both variants set the flag that Logout checks as RequiresLogin.
                if (status == 401 || status == 403) { throw new VellezaAccountException(path == "/api/connection" ? "登录已过期或账号已停用，请重新登录。" : "邮箱或密码不正确，或账号已停用。", true); }
                if (status == 409) { throw new VellezaAccountException("该邮箱已注册，请直接登录。", false); }
                if (status == 400) { throw new VellezaAccountException("邮箱或密码不符合要求，请检查后重试。", false); }
                if (status == 429) { throw new VellezaAccountException("请求过于频繁，请稍后重试。", false); }
                if (status >= 500 && path == "/api/connection") { throw new VellezaAccountException("模型服务暂不可用，请稍后重试或联系管理员。", false); }
                if (status >= 500) { throw new VellezaAccountException("账户服务暂不可用，请稍后重试。", false); }
                // Only the release endpoint gives 404 its own message; other 404s and unmatched
                // statuses fall through to the generic network message.
                if (status == 404 && path == "/api/releases/latest") { throw new VellezaAccountException("暂未发布适用于 Windows 64 位的版本，请稍后重试。", false); }
                throw new VellezaAccountException("无法连接账户服务，请检查网络后重试。", false);
            }
        } finally { registration.Dispose(); }
    }

    /// <summary>
    /// Checks the declared Content-Length first (-1, meaning unknown, passes), then counts bytes as
    /// they arrive, so a body without a length header is still stopped once it would exceed
    /// MaximumResponseBytes.
    /// </summary>
    private static string ResponseText(System.Net.HttpWebResponse response)
    {
        if (response.ContentLength > MaximumResponseBytes) { throw InvalidResponse(); }
        using (Stream stream = response.GetResponseStream())
        using (var output = new MemoryStream())
        {
            var buffer = new byte[8192];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (output.Length + count > MaximumResponseBytes) { throw InvalidResponse(); }
                output.Write(buffer, 0, count);
            }
            return System.Text.Encoding.UTF8.GetString(output.ToArray());
        }
    }

    /// <summary>
    /// Only redeem reads the error body. Only 400 with code-invalid, or 409 with code-used,
    /// plan-conflict or renewal-limit, passes its code through; an unreadable body or any other
    /// value gives invalid-response. Remaining statuses, including 0 for no response, are
    /// unavailable, with the flag true only for a redeem that got no response or a 5xx.
    /// </summary>
    private static VellezaAccountPanelException PanelFailure(System.Net.HttpWebResponse response, bool mutation)
    {
        int status = response == null ? 0 : (int)response.StatusCode;
        if (status == 401 || status == 403) { return new VellezaAccountPanelException("unauthorized", false, 0); }
        // A 429 status implies a response was received, so response is non-null here.
        if (status == 429) { return new VellezaAccountPanelException("rate-limit", false, RetryAfterMilliseconds(response.Headers["Retry-After"])); }
        if (status == 400 || status == 409)
        {
            if (!mutation) { return new VellezaAccountPanelException("invalid-response", false, 0); }
            try {
                string error = Text(Parse(ResponseText(response)), "error");
                if (status == 400 && error == "code-invalid" || status == 409 && Array.IndexOf(new[] { "code-used", "plan-conflict", "renewal-limit" }, error) >= 0) { return new VellezaAccountPanelException(error, false, 0); }
            } catch (VellezaAccountException) { }
            catch (IOException) { }
            return new VellezaAccountPanelException("invalid-response", false, 0);
        }
        return new VellezaAccountPanelException("unavailable", mutation && (status == 0 || status >= 500), 0);
    }

    /// <summary>
    /// Accepts delta-seconds or an RFC 1123 date and clamps the delay to 1–300 seconds: "120" gives
    /// 120000, "0" gives 1000, "400" gives 300000, and a date 2.5 s ahead gives 2500. Empty,
    /// over-long or unparseable values give 1000.
    /// </summary>
    private static int RetryAfterMilliseconds(string value)
    {
        if (String.IsNullOrWhiteSpace(value) || value.Length > 128) { return 1000; }
        long seconds;
        // Seconds above 300 are capped before the multiplication, so a huge value cannot overflow
        // seconds * 1000.
        if (Int64.TryParse(value.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out seconds)) { return (int)Math.Max(1000L, Math.Min(300000L, seconds > 300 ? 300000 : seconds * 1000)); }
        DateTimeOffset date;
        if (DateTimeOffset.TryParseExact(value.Trim(), "r", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out date)) { return (int)Math.Max(1000, Math.Min(300000, Math.Ceiling((date - DateTimeOffset.UtcNow).TotalMilliseconds))); }
        return 1000;
    }

    /// <summary>
    /// A new serializer per call, with the same byte limit as responses and a nesting limit of 40.
    /// </summary>
    internal static System.Web.Script.Serialization.JavaScriptSerializer Json()
    {
        return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaximumResponseBytes, RecursionLimit = 40 };
    }

    /// <summary>
    /// The top level must be a JSON object; arrays, scalars, "null" or malformed text all become
    /// the invalid-response exception.
    /// </summary>
    internal static Dictionary<string, object> Parse(string text)
    {
        try {
            var value = Json().DeserializeObject(text) as Dictionary<string, object>;
            if (value == null) { throw InvalidResponse(); }
            return value;
        } catch (ArgumentException) { throw InvalidResponse(); }
        catch (InvalidOperationException) { throw InvalidResponse(); }
    }

    /// <summary>
    /// Missing keys, non-strings, blank text, more than 4096 characters, or any CR, LF or NUL all
    /// throw.
    /// </summary>
    internal static string Text(Dictionary<string, object> value, string key)
    {
        object raw;
        string text = value.TryGetValue(key, out raw) ? raw as string : null;
        if (String.IsNullOrWhiteSpace(text) || text.Length > 4096 || text.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) { throw InvalidResponse(); }
        return text;
    }

    /// <summary>
    /// JavaScriptSerializer yields int, long or decimal for numbers; strings, booleans and other
    /// types are rejected. The value must be a non-negative whole number: 12.0 returns 12, while
    /// 12.5 or -1 throws.
    /// </summary>
    internal static long Number(Dictionary<string, object> value, string key)
    {
        object raw;
        if (!value.TryGetValue(key, out raw) || (!(raw is int) && !(raw is long) && !(raw is decimal) && !(raw is double))) { throw InvalidResponse(); }
        try {
            decimal number = Convert.ToDecimal(raw);
            // The comparison with long.MaxValue is done in decimal, so values just above the range
            // fail here instead of wrapping in the cast.
            if (number != decimal.Truncate(number) || number < 0 || number > long.MaxValue) { throw InvalidResponse(); }
            return (long)number;
        } catch (OverflowException) { throw InvalidResponse(); }
    }

    /// <summary>
    /// A missing key, or a non-object value such as an array, throws.
    /// </summary>
    private static Dictionary<string, object> Map(Dictionary<string, object> value, string key)
    {
        object raw;
        var mapped = value.TryGetValue(key, out raw) ? raw as Dictionary<string, object> : null;
        if (mapped == null) { throw InvalidResponse(); }
        return mapped;
    }

    /// <summary>
    /// Shape is checked before expiry. The token must be 1 to 4096 printable ASCII characters with
    /// no spaces, and the id and email must be non-blank; these failures are invalid-response. A
    /// past expiry throws with the same true flag that the 401/403 branches in Request pass.
    /// </summary>
    internal static void ValidateSession(VellezaAccountSession session)
    {
        if (session == null || String.IsNullOrWhiteSpace(session.Token) || String.IsNullOrWhiteSpace(session.Id) || String.IsNullOrWhiteSpace(session.Email) || session.Token.Length > 4096) { throw InvalidResponse(); }
        foreach (char character in session.Token) { if (character < '!' || character > '~') { throw InvalidResponse(); } }
        if (session.ExpiresAt <= NowMilliseconds()) { throw new VellezaAccountException("登录已过期，请重新登录。", true); }
    }

    /// <summary>
    /// A new instance is built for each throw, so every malformed or unexpected value yields the
    /// same message and flag.
    /// </summary>
    private static VellezaAccountException InvalidResponse()
    {
        return new VellezaAccountException("账户服务返回了无效的配置，请联系管理员后重试。", false);
    }
}
