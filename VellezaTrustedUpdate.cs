using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

/// <summary>
/// Compares release versions, downloads a release's archive and checks it against the release
/// before the update controller offers it.
/// </summary>
internal static class VellezaTrustedUpdate
{
    /// <summary>
    /// Above zero when left is the newer version. Parts are compared as numbers, so 1.10.0 is newer
    /// than 1.9.2, and a missing part counts as 0, so 1.2 equals 1.2.0.0.
    /// </summary>
    internal static int CompareVersions(string left, string right)
    {
        int[] first = Parts(left), second = Parts(right);
        for (int index = 0; index < Math.Max(first.Length, second.Length); index++)
        {
            int a = index < first.Length ? first[index] : 0, b = index < second.Length ? second[index] : 0;
            if (a != b) return a < b ? -1 : 1;
        }
        return 0;
    }

    private static int[] Parts(string version)
    {
        string[] parts = (version ?? string.Empty).Split('.');
        var numbers = new int[parts.Length];
        for (int index = 0; index < parts.Length; index++)
        {
            // NumberStyles.None takes digits only: no sign, no spaces, and "" fails.
            if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index]))
                throw new InvalidDataException("版本号格式无效：" + version);
        }
        return numbers;
    }

    /// <summary>
    /// Fetches the release's archive into folder under a temporary name and moves it to its own name
    /// only when complete; returns that file's path.
    /// </summary>
    internal static string Download(string server, string folder, VellezaVerifiedRelease release, CancellationToken cancellation, Action<int> progress)
    {
        Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, release.ArchiveName);
        string partial = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var request = (HttpWebRequest)WebRequest.Create(server + "/api/releases/" + Uri.EscapeDataString(release.ArchiveName));
        request.AllowAutoRedirect = false;
        request.ReadWriteTimeout = 12000;
        // Cancellation aborts the request, which surfaces as a WebException; the token is checked
        // first so it reads as a cancellation.
        using (cancellation.Register(request.Abort))
        {
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // More bytes than the release announced cannot be its archive, so the
                        // download stops there instead of filling the disk.
                        if (total + count > release.Bytes) throw new InvalidDataException("更新包大小与发布信息不符，已停止下载。");
                        output.Write(buffer, 0, count);
                        total += count;
                        progress((int)(total * 100 / release.Bytes));
                    }
                }
                if (File.Exists(target)) File.Delete(target);
                File.Move(partial, target);
                return target;
            }
            catch (WebException)
            {
                cancellation.ThrowIfCancellationRequested();
                throw;
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
    }

    /// <summary>
    /// Throws InvalidDataException unless the file has the release's size and SHA-256.
    /// </summary>
    internal static void Verify(string file, VellezaVerifiedRelease release)
    {
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var hash = SHA256.Create())
        {
            if (stream.Length != release.Bytes ||
                !string.Equals(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""), release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新包校验失败，已停止安装。");
        }
    }
}
