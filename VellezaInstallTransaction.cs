/*
 * Installs an archive into a directory as a recoverable transaction. Install takes a per-directory
 * named mutex and runs InstallLocked, which first rolls back any leftover transaction, then
 * extracts to staging, backs up each file it will overwrite, writes a journal of every file and
 * publishes the staged files over their targets. On failure Recover reads the journal to restore
 * backups and delete added files; once the journal is gone the transaction folder is renamed aside
 * and deleted. Paths are checked to stay inside their root and to contain no reparse points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

internal static class VellezaInstallTransaction {
    internal static void Install(Stream payload, string directory, Action<int, string> progress, Action<string> afterPublish) {
        string root = TalvoDorInstaller.ResolveDirectory(directory);
        string lockName;
        // The mutex name is the SHA-256 hex of the lowercased resolved path, so paths differing
        // only in case share one lock and the name has a fixed length.
        using (var sha = SHA256.Create()) lockName = "Local\\VellezaInstall-" + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-", "");
        using (var mutex = new Mutex(false, lockName)) {
            bool locked;
            // WaitOne(0) fails at once instead of waiting; an abandoned mutex still counts as
            // acquired, and the interrupted run is then rolled back by Recover.
            try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("另一个安装程序正在运行，请等待完成后重试。");
            try { InstallLocked(payload, root, progress, afterPublish); } finally { mutex.ReleaseMutex(); }
        }
    }
    private static void InstallLocked(Stream payload, string root, Action<int, string> progress, Action<string> afterPublish) {
        RejectLinks(root); Directory.CreateDirectory(root);
        string transaction = Path.Combine(root, ".velleza-install-transaction");
        Recover(root, transaction);
        string staging = Path.Combine(transaction, "stage"), backup = Path.Combine(transaction, "backup");
        // The transaction folder is built under a unique name and moved into place in one step, so
        // it only appears once its marker and both subfolders exist.
        string prepared = transaction + ".preparing-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(prepared);
        WriteStable(Path.Combine(prepared, "owner.marker"), System.Text.Encoding.UTF8.GetBytes("velleza-install-v1"));
        Directory.CreateDirectory(Path.Combine(prepared, "stage"));
        Directory.CreateDirectory(Path.Combine(prepared, "backup"));
        Directory.Move(prepared, transaction);
        string journal = Path.Combine(transaction, "journal.json");
        try {
            TalvoDorInstaller.ExtractArchive(payload, staging, progress);
            if (!File.Exists(Path.Combine(staging, "TalvoDor.exe")) || !File.Exists(Path.Combine(staging, "TalvoDor Uninstall.exe")))
                throw new InvalidDataException("安装包缺少应用文件。");
            var files = new List<Dictionary<string, object>>();
            foreach (string source in Directory.GetFiles(staging, "*", SearchOption.AllDirectories)) {
                // The relative name drops the staging prefix and its separator, e.g.
                // staging\bin\a.dll becomes bin\a.dll.
                string relative = source.Substring(staging.Length + 1);
                if (relative.StartsWith(".velleza-install-transaction", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装包包含保留文件路径。");
                string target = Inside(root, relative); RejectLinks(target);
                bool existed = File.Exists(target);
                if (existed) {
                    string backupPath = Inside(backup, relative); Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                    File.Copy(target, backupPath);
                    // The copy is reopened and flushed to disk so the backup is durable before the
                    // journal that relies on it is written.
                    using (var stream = new FileStream(backupPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) stream.Flush(true);
                }
                files.Add(new Dictionary<string, object> { { "name", relative }, { "existed", existed } });
            }
            // The journal is written under a pending name and then renamed, so Recover finds
            // either no journal or a complete one.
            WriteStable(journal + ".pending", System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(files)));
            File.Move(journal + ".pending", journal);
            foreach (var file in files) {
                string relative = (string)file["name"], source = Inside(staging, relative), target = Inside(root, relative);
                RejectLinks(target); Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Existing files are swapped in with File.Replace and new ones moved; afterPublish
                // is called after each file lands.
                if (File.Exists(target)) File.Replace(source, target, null); else File.Move(source, target);
                if (afterPublish != null) afterPublish(relative);
            }
            // Deleting the journal commits the install: from here Recover only discards the folder
            // instead of rolling back.
            File.Delete(journal);
        } catch {
            // Rolls back what was already published, then rethrows the original exception.
            Recover(root, transaction);
            throw;
        }
        Discard(transaction);
    }
    internal static void Recover(string root, string transaction) {
        RejectLinks(transaction);
        // A folder at the transaction path without the expected marker content is left unmodified
        // and the install stops.
        if (Directory.Exists(transaction) && (!File.Exists(Path.Combine(transaction, "owner.marker")) || File.ReadAllText(Path.Combine(transaction, "owner.marker")) != "velleza-install-v1"))
            throw new IOException("安装事务位置已有其他文件，未作修改。请联系管理员。");
        string journal = Path.Combine(transaction, "journal.json");
        // No journal means publishing never started or already committed, so there is nothing to
        // restore.
        if (!File.Exists(journal)) { Discard(transaction); return; }
        var files = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(journal, System.Text.Encoding.UTF8)) as object[];
        if (files == null) throw new InvalidDataException("安装恢复记录无效，请联系管理员。");
        foreach (object value in files) {
            var item = value as Dictionary<string, object>;
            // Each entry needs a string name and a bool existed; otherwise this throws before the
            // journal is deleted, so it stays for a later attempt.
            if (item == null || !(item["name"] is string) || !(item["existed"] is bool)) throw new InvalidDataException("安装恢复记录无效。");
            string relative = (string)item["name"], target = Inside(root, relative), backupPath = Inside(Path.Combine(transaction, "backup"), relative);
            RejectLinks(target); RejectLinks(backupPath);
            if ((bool)item["existed"]) {
                if (!File.Exists(backupPath)) throw new IOException("安装备份缺失，已保留恢复记录。");
                // The backup is first copied to a temporary file in root, so the backup itself
                // stays intact and this step can be repeated if Recover runs again.
                string pending = Path.Combine(root, "." + Guid.NewGuid().ToString("N") + ".rollback");
                File.Copy(backupPath, pending);
                try { if (File.Exists(target)) File.Replace(pending, target, null); else File.Move(pending, target); }
                finally { if (File.Exists(pending)) File.Delete(pending); }
            } else if (File.Exists(target)) File.Delete(target);
        }
        File.Delete(journal); Discard(transaction);
    }
    private static void WriteStable(string path, byte[] bytes) {
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
    }
    private static void Discard(string transaction) {
        if (!Directory.Exists(transaction)) return;
        // Renaming to a unique trash name removes the transaction name in one step, so an
        // interrupted delete leaves a folder that Recover no longer looks at.
        string trash = Path.Combine(Path.GetDirectoryName(transaction), ".gc-" + Guid.NewGuid().ToString("N").Substring(0, 24));
        Directory.Move(transaction, trash); Cleanup(trash);
    }
    private static string Inside(string root, string relative) {
        // Rooted names and any colon are refused, then the full path must start with root plus a
        // separator: with root C:\app, bin\a.dll passes while ..\x resolves to C:\x and throws.
        if (Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0) throw new InvalidDataException("安装恢复路径无效。");
        string full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装路径越界。");
        return full;
    }
    private static void RejectLinks(string path) {
        // Walks from the path up through each parent, throwing on any existing element with a
        // reparse point; elements that do not exist are skipped.
        for (string current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("安装路径包含链接，请选择普通目录。");
    }
    private static void Cleanup(string path) {
        if (!Directory.Exists(path)) return;
        RejectLinks(path);
        // Deletes depth-first, checking each entry for a link before recursing into it or deleting
        // it.
        foreach (string item in Directory.GetFileSystemEntries(path)) { RejectLinks(item); if (Directory.Exists(item)) Cleanup(item); else File.Delete(item); }
        Directory.Delete(path);
    }
}
