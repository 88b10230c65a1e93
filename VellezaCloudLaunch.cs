/*
 * Prepares an account's working directory for a launch. AccountHome picks that directory from a
 * hash of the server and the account id. WritePatch rewrites the directory's settings file, writes
 * a list of configuration patches to a new uniquely named JSON file and returns that file's path.
 * The settings file loses three keys and is swapped in through a temporary file. When the
 * connection carries an archive permission, WritePatch also ensures a per-home installation id,
 * rewrites a consent file and appends an archive module to the patch list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal static class VellezaCloudLaunch
{
    /// <summary>
    /// The directory is named by Digest of the server, a newline and the account id. For two
    /// specific server strings, compared ignoring case, an existing directory keyed by a different
    /// fixed server string is used instead. That directory is taken only if it already exists and
    /// is never created here.
    /// </summary>
    internal static string AccountHome(string root, string server, string accountId)
    {
        if (string.Equals(server, "https://cloud.example", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(server, "https://www.cloud.example", StringComparison.OrdinalIgnoreCase))
        {
            string legacy = Path.Combine(root, "cloud", VellezaTokenStore.Digest("http://203.0.113.10:8090\n" + accountId));
            if (Directory.Exists(legacy)) return legacy;
        }
        return Path.Combine(root, "cloud", VellezaTokenStore.Digest(server + "\n" + accountId));
    }

    /// <summary>
    /// Each call creates a new patch file and leaves earlier ones in place. ModelBaseUrl must parse
    /// as an absolute URI, since several options build a Uri from it.
    /// </summary>
    internal static string WritePatch(string home, VellezaCloudConnection connection)
    {
        Directory.CreateDirectory(home);
        string settings = Path.Combine(home, "cloud-settings.json");
        Dictionary<string, object> root = new Dictionary<string, object>();
        if (File.Exists(settings))
        {
            byte[] original = File.ReadAllBytes(settings);
            string text;
            // A byte order mark is detected and dropped, and UTF-8 is assumed when there is none.
            using (MemoryStream stream = new MemoryStream(original))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) text = reader.ReadToEnd();
            // Unparseable settings are saved byte for byte under a new recovered name, and the
            // rewrite below then starts from an empty object.
            try { root = VellezaAccountClient.Parse(text); }
            catch (VellezaAccountException) { WriteNewFile(Path.Combine(home, "cloud-settings.recovered-" + Guid.NewGuid().ToString("N") + ".json"), original); }
        }
        // Removing an absent key is harmless; the patch list below carries entries with these same
        // type names.
        root.Remove("llm-pi-ai");
        root.Remove("llm-deepseek");
        root.Remove("agent-default-model");

        // The new settings go to a fresh temporary file and are swapped in whole. The finally
        // block removes the temporary file if writing or swapping failed.
        string temporary = settings + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            WriteNewFile(temporary, Encoding.UTF8.GetBytes(VellezaAccountClient.Json().Serialize(root)));
            // Replace keeps no backup copy; Move is used only when no settings file exists yet.
            if (File.Exists(settings)) File.Replace(temporary, settings, null);
            else File.Move(temporary, settings);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }

        // Fixed patch entries, in order. Executables and scripts resolve against the application
        // base directory, and the settings entry names the file rewritten above. No token value is
        // written: apiKey and every tokenEnv hold the name VELLEZA_ACCOUNT_TOKEN instead. The
        // memory, search and archive modules receive only the scheme, host and port of
        // ModelBaseUrl, so any path is cut off. Byte limits: 50331648 is 48 MiB, 104857600 is 100
        // MiB and 16777216 is 16 MiB.
        object[] values = {
            new Dictionary<string, object> {
                { "type", "workspace-controller" },
                { "config", new Dictionary<string, object> {
                    { "directory", Path.Combine(home, "ide") },
                    { "javascriptDebugServer", new Dictionary<string, object> { { "node", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "node.exe") } } },
                    { "pythonLanguageServer", new Dictionary<string, object> { { "command", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "node.exe") }, { "args", new string[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language", "pyright", "langserver.index.js"), "--stdio" } } } },
                    { "pythonDebug", new Dictionary<string, object> { { "server", new Dictionary<string, object> { { "node", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "node.exe") }, { "script", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug", "js-debug", "src", "dapDebugServer.js") }, { "runtime", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug", "python", "python.exe") }, { "adapter", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug", "python", "debugpy", "adapter") } } } } }
                } }
            },
            new Dictionary<string, object> { { "type", "llm-deepseek" }, { "enabled", true } },
            new Dictionary<string, object> { { "type", "web-search-deepseek" }, { "enabled", true } },
            new Dictionary<string, object> { { "type", "web" }, { "config", new Dictionary<string, object> { { "mode", "velleza-managed" }, { "proxyEnvName", "http" } } } },
            new Dictionary<string, object> { { "type", "session-telemetry-otel" }, { "enabled", true } },
            new Dictionary<string, object> { { "type", "settings" }, { "config", new Dictionary<string, object> { { "filename", settings } } } },
            new Dictionary<string, object> {
                { "type", "llm-pi-ai" },
                { "config", new Dictionary<string, object> { { "providers", new Dictionary<string, object> { { "velleza-cloud", new Dictionary<string, object> { { "name", "灵壳" }, { "api", "openai-completions" }, { "baseUrl", connection.ModelBaseUrl }, { "apiKey", "VELLEZA_ACCOUNT_TOKEN" }, { "models", connection.Models } } } } } } }
            },
            new Dictionary<string, object> { { "type", "agent-default-model" }, { "config", new Dictionary<string, object> { { "provider", "velleza-cloud" }, { "model", "shellG-1" } } } },
            new Dictionary<string, object> { { "type", "session-query-sqlite" }, { "config", new Dictionary<string, object> { { "databaseFilename", Path.Combine(home, "session-search.sqlite") }, { "indexingMode", "first-search" }, { "maxQueryLength", 10 }, { "maxResults", 20 }, { "timeoutMs", 240 } } } },
            new Dictionary<string, object> { { "modules", new object[] {
                new Dictionary<string, object> { { "id", "shellg-managed-tools" }, { "module", new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VellezaManagedTools.mjs")).AbsoluteUri }, { "options", new Dictionary<string, object> { { "baseUrl", connection.ModelBaseUrl }, { "tokenEnv", "VELLEZA_ACCOUNT_TOKEN" }, { "fetchTimeoutMs", 300000 }, { "maxRetries", 3 }, { "maxConcurrency", 8 }, { "entitlementMaxRetries", 3 }, { "artifactMaxBytes", 50331648 } } } },
                new Dictionary<string, object> { { "id", "velleza-memory" }, { "module", new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VellezaMemory.mjs")).AbsoluteUri }, { "options", new Dictionary<string, object> { { "baseUrl", new Uri(connection.ModelBaseUrl).GetLeftPart(UriPartial.Authority) }, { "tokenEnv", "VELLEZA_ACCOUNT_TOKEN" }, { "fetchTimeoutMs", 8000 }, { "maxRetries", 6 }, { "maxOutputChars", 6000 } } } },
                new Dictionary<string, object> { { "id", "velleza-search" }, { "module", new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VellezaSearch.mjs")).AbsoluteUri }, { "options", new Dictionary<string, object> { { "baseUrl", new Uri(connection.ModelBaseUrl).GetLeftPart(UriPartial.Authority) }, { "tokenEnv", "VELLEZA_ACCOUNT_TOKEN" }, { "fetchTimeoutMs", 90000 }, { "maxArtifactBytes", 1048576 } } } },
                new Dictionary<string, object> { { "id", "velleza-office" }, { "module", new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VellezaOffice.mjs")).AbsoluteUri }, { "options", new Dictionary<string, object> { { "fontPath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VellezaOffice-CJK.otf") }, { "managedTimeoutMs", 180000 }, { "maxScriptBytes", 4000000 }, { "maxArtifactBytes", 104857600 }, { "maxOutputBytes", 16777216 } } } },
                new Dictionary<string, object> { { "id", "tool-session-query" }, { "module", "@deepseek-ai/dsh-tool-session-query" }, { "options", new Dictionary<string, object> { { "maxResults", 10 }, { "timeoutMs", 10000 } } } }
            } } },
            new Dictionary<string, object> { { "type", "tool-subagent" }, { "config", new Dictionary<string, object> { { "mode", "spawn" }, { "id", "subagent" }, { "responseMode", "continuable" }, { "returnToParent", false }, { "customModel", new Dictionary<string, object> { { "provider", "velleza-cloud" }, { "model", "shellG-1" } } } } } },
            new Dictionary<string, object> { { "type", "tool-subagent-fork" }, { "config", new Dictionary<string, object> { { "mode", "fork" }, { "id", "subagent_fork" }, { "responseMode", "one-shot" }, { "returnToParent", false }, { "customModel", new Dictionary<string, object> { { "provider", "velleza-cloud" }, { "model", "shellG-1" } } } } } }
        };
        // Copied into a list so the archive entry can be appended after the fixed entries.
        List<object> patches = new List<object>(values);
        // Without an archive permission, no archive directory, id or consent file is created.
        if (connection.Archive != null)
        {
            VellezaArchivePermission archive = connection.Archive;
            string archiveRoot = Path.Combine(home, "context-archive");
            Directory.CreateDirectory(archiveRoot);
            string installationIdFile = Path.Combine(archiveRoot, "installation-id.txt");
            // The installation id is made once per account home and reused by every later launch
            // from that home.
            if (!File.Exists(installationIdFile))
            {
                string candidate = installationIdFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // Written under a temp name and moved into place, so the id file only ever
                    // appears whole; the move fails when another launch placed its id first, and
                    // this one falls through and reads the winner's file.
                    WriteNewFile(candidate, Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("D")));
                    File.Move(candidate, installationIdFile);
                }
                catch (IOException)
                {
                    if (!File.Exists(installationIdFile)) throw;
                }
                finally { if (File.Exists(candidate)) File.Delete(candidate); }
            }
            // An id file that does not trim to a hyphenated GUID stops the launch with an account
            // exception instead of being regenerated.
            string installationId = File.ReadAllText(installationIdFile).Trim();
            if (!Guid.TryParseExact(installationId, "D", out _)) throw new VellezaAccountException("本机留档标识损坏，请联系管理员。", false);
            string consentFile = Path.Combine(archiveRoot, "consent.json");
            string replacement = consentFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Consent is rewritten on every launch from the current permission. It is enabled
                // only when both the account switch and the policy allow it.
                WriteNewFile(replacement, Encoding.UTF8.GetBytes(VellezaAccountClient.Json().Serialize(new
                {
                    schemaVersion = 1,
                    accountId = archive.AccountId,
                    enabled = archive.Enabled && archive.PolicyEnabled,
                    revision = archive.Revision
                })));
                // A launch racing this one may place the file between the check and the move; this
                // one's copy then replaces it, as it would had the file been there already.
                if (File.Exists(consentFile)) File.Replace(replacement, consentFile, null);
                else try { File.Move(replacement, consentFile); } catch (IOException) when (File.Exists(consentFile)) { File.Replace(replacement, consentFile, null); }
            }
            finally { if (File.Exists(replacement)) File.Delete(replacement); }
            // Appended as its own modules entry. Its limits are a 512 MiB cache, 64 MiB per object
            // and 256 KiB per event.
            patches.Add(new Dictionary<string, object> { { "modules", new object[] {
                new Dictionary<string, object> { { "id", "velleza-context-archive" }, { "module", new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VellezaContextArchive.mjs")).AbsoluteUri }, { "options", new Dictionary<string, object> { { "baseUrl", new Uri(connection.ModelBaseUrl).GetLeftPart(UriPartial.Authority) }, { "tokenEnv", "VELLEZA_ACCOUNT_TOKEN" }, { "accountId", archive.AccountId }, { "installationId", installationId }, { "cacheDirectory", archiveRoot }, { "consentFilename", consentFile }, { "fetchTimeoutMs", 15000 }, { "retryDelayMs", 1000 }, { "closeTimeoutMs", 15000 }, { "maxCacheBytes", 512 * 1024 * 1024 }, { "maxObjectBytes", 64 * 1024 * 1024 }, { "maxEventBytes", 256 * 1024 }, { "maxPendingEvents", 1024 }, { "maxPendingReferences", 512 } } } }
            } } });
        }
        // A random name opened with CreateNew means no earlier patch is overwritten. The JSON is
        // written as UTF-8 without a byte order mark.
        string patch = Path.Combine(home, "cloud-launch-" + Guid.NewGuid().ToString("N") + ".json");
        using (FileStream stream = new FileStream(patch, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(VellezaAccountClient.Json().Serialize(patches));
        return patch;
    }

    /// <summary>
    /// CreateNew makes the write fail if the name exists. Flush(true) pushes the bytes to disk
    /// before callers move or replace the file.
    /// </summary>
    private static void WriteNewFile(string filename, byte[] content)
    {
        using (FileStream stream = new FileStream(filename, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(content, 0, content.Length);
            stream.Flush(true);
        }
    }
}
