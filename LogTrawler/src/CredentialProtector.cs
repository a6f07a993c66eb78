/*
 * Encrypts and decrypts configured source credentials with Windows DPAPI at machine scope, adding
 * 32 bytes of per-install entropy from a file. The entropy is loaded or created on first Protect
 * or Unprotect and then cached. Unprotect returns null, not an exception, for bad base64 or data
 * that does not decrypt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LogTrawler;

/// <summary>DPAPI (machine scope) with a per-install entropy file, for configured
/// source credentials. The entropy file is created on first use.
/// </summary>
public sealed class CredentialProtector
{
    private readonly string _entropyPath;
    private byte[]? _entropy;

    public CredentialProtector(string? entropyPath = null)
    {
        _entropyPath = entropyPath ?? AppPaths.EntropyFile;
    }

    /// <summary>
    /// If LoadOrCreateEntropy throws, nothing is cached, so the next call tries again.
    /// </summary>
    private byte[] Entropy => _entropy ??= LoadOrCreateEntropy();

    /// <summary>Plaintext -> DPAPI+entropy, base64. Empty in, empty out.</summary>
    public string Protect(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return string.Empty;
        var bytes = Encoding.UTF8.GetBytes(plaintext);
        try
        {
            return Convert.ToBase64String(ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine));
        }
        finally
        {
            // The plaintext bytes are wiped even when encryption throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>DPAPI+entropy, base64 -> plaintext; null when it does not decrypt.</summary>
    public string? Unprotect(string protectedBase64)
    {
        // Whitespace-only input counts as empty here, while Protect only treats null and "" that
        // way.
        if (string.IsNullOrWhiteSpace(protectedBase64)) return null;
        try
        {
            var plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.LocalMachine);
            try
            {
                return Encoding.UTF8.GetString(plainBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plainBytes);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    private byte[] LoadOrCreateEntropy()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_entropyPath)!);
        // Up to 10 attempts with 50 ms pauses cover another process creating the file at the same
        // moment.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            if (File.Exists(_entropyPath))
            {
                try
                {
                    using (var stream = new FileStream(_entropyPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var header = new byte[32];
                        // Only the first 32 bytes are used; a shorter file, such as one still
                        // being written, fails this check.
                        if (stream.Read(header, 0, 32) == 32) return header;
                    }
                }
                catch (IOException) { }
                // From the fifth failed read on, the file is deleted and recreated with new random
                // bytes, so values protected with the old entropy no longer decrypt.
                if (attempt >= 4)
                {
                    try { File.Delete(_entropyPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    continue;
                }
                Thread.Sleep(50);
                continue;
            }
            try
            {
                var fresh = RandomNumberGenerator.GetBytes(32);
                // CreateNew throws IOException if another process created the file first; the loop
                // then reads that file instead.
                using var stream = new FileStream(_entropyPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                stream.Write(fresh, 0, fresh.Length);
                stream.Flush(true);
                return fresh;
            }
            catch (IOException) { }
            Thread.Sleep(50);
        }
        // Unprotect does not catch this IOException, so it reaches the caller.
        throw new IOException($"Could not read or create {_entropyPath}");
    }
}
