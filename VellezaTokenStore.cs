/*
 * Keeps one account session per server in a file under root/accounts, named by a SHA-256 digest of
 * the server string. The JSON payload is encrypted with Windows DPAPI for the current user, using
 * the server's UTF-8 bytes as extra entropy. Load, Save and both Clear overloads hold an exclusive
 * lock file, so processes sharing the directory take turns. A file that fails to decrypt, or that
 * throws the account exception while being parsed or validated, is deleted on read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal sealed class VellezaTokenStore
{
    private readonly string filename;
    private readonly string server;

    internal VellezaTokenStore(string root, string server)
    {
        this.server = server;
        filename = Path.Combine(root, "accounts", Digest(server) + ".dat");
    }

    internal VellezaAccountSession Load()
    {
        // Avoids creating the accounts directory and lock file when no session file exists.
        if (!File.Exists(filename)) return null;
        using (AcquireLock()) return ReadCurrent();
    }

    private VellezaAccountSession ReadCurrent()
    {
        if (!File.Exists(filename)) return null;
        byte[] plain = null;
        try
        {
            // A file encrypted for another user, or with another server as entropy, fails to
            // decrypt and is deleted.
            plain = ProtectedData.Unprotect(File.ReadAllBytes(filename), Encoding.UTF8.GetBytes(server), DataProtectionScope.CurrentUser);
            var value = VellezaAccountClient.Parse(Encoding.UTF8.GetString(plain));
            var result = new VellezaAccountSession { Token = VellezaAccountClient.Text(value, "token"), Id = VellezaAccountClient.Text(value, "id"), Email = VellezaAccountClient.Text(value, "email"), ExpiresAt = VellezaAccountClient.Number(value, "expiresAt") };
            VellezaAccountClient.ValidateSession(result);
            return result;
        }
        catch (CryptographicException)
        {
            // Because unreadable content is deleted, later loads return null without retrying it.
            File.Delete(filename);
            return null;
        }
        catch (VellezaAccountException)
        {
            File.Delete(filename);
            return null;
        }
        finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
    }

    internal void Save(VellezaAccountSession session)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(VellezaAccountClient.Json().Serialize(new
        {
            token = session.Token,
            id = session.Id,
            email = session.Email,
            expiresAt = session.ExpiresAt
        }));
        try
        {
            // Encryption happens before the lock is taken, so the locked section covers only the
            // file swap.
            byte[] encrypted = ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes(server), DataProtectionScope.CurrentUser);
            using (AcquireLock())
            {
                string replacement = filename + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (FileStream output = new FileStream(replacement, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        output.Write(encrypted, 0, encrypted.Length);
                        output.Flush(true);
                    }
                    // The new file is written under a temporary name and swapped in, so the
                    // session file is replaced whole.
                    if (File.Exists(filename)) File.Replace(replacement, filename, null);
                    else File.Move(replacement, filename);
                }
                finally { if (File.Exists(replacement)) File.Delete(replacement); }
            }
        }
        finally { Array.Clear(bytes, 0, bytes.Length); }
    }

    internal void Clear()
    {
        using (AcquireLock()) if (File.Exists(filename)) File.Delete(filename);
    }

    internal void Clear(string expectedToken)
    {
        using (AcquireLock())
        {
            // Deletes only if the stored token still matches, so a session saved meanwhile by
            // another process survives. ReadCurrent deletes an unreadable file regardless.
            VellezaAccountSession current = ReadCurrent();
            if (current != null && string.Equals(current.Token, expectedToken, StringComparison.Ordinal)) File.Delete(filename);
        }
    }

    private FileStream AcquireLock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filename));
        Stopwatch timer = Stopwatch.StartNew();
        for (;;)
        {
            try { return new FileStream(filename + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException exception)
            {
                // The low 16 bits of HResult hold the Windows error code. Codes 32 and 33, sharing
                // and lock violations, are retried every 25 ms for up to 5 seconds; other errors
                // are thrown at once. Disposing the returned stream releases the lock.
                int code = exception.HResult & 0xffff;
                if ((code != 32 && code != 33) || timer.ElapsedMilliseconds >= 5000) throw;
                Thread.Sleep(25);
            }
        }
    }

    /// <summary>
    /// Produces lowercase hex with no separators, 64 characters for any input.
    /// </summary>
    internal static string Digest(string text)
    {
        using (var hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }
}
