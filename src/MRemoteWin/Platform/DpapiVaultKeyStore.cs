using System.IO;
using System.Security.Cryptography;
using System.Text;
using MRemoteWin.Core;

namespace MRemoteWin.Platform;

/// <summary>The remember switch's key store for Windows (.NET's ProtectedData, DPAPI:
/// the ciphertext only opens under the same Windows account on the same machine;
/// this platform's own implementation of the Core-declared interface, like
/// every other store at this layer).</summary>
internal sealed class DpapiVaultKeyStore(string path) : IVaultKeyStore
{
    /// <summary>Fixed app entropy: other DPAPI users under the same account cannot
    /// unprotect this file by accident.</summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("mRemoteWin vault key v1");

    public byte[]? Load()
    {
        try
        {
            // ProtectedData.Unprotect against the current account: any profile change
            // (password rotation included) raises CryptographicException, and the key
            // is then treated as absent
            return ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException)
        {
            // A missing file is an IOException too, so "never remembered" also lands here as null.
            return null;
        }
    }

    public void Save(byte[]? key)
    {
        if (key is null)
        {
            // File.Delete does not throw for a file that is already gone, so forgetting twice is
            // harmless.
            File.Delete(path);
        }
        else
        {
            // Only the protected bytes reach the disk, never the raw key.
            AtomicFile.Write(path, ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser));
        }
    }
}
