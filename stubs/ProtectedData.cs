// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled instead of the
// Windows-only package when the library is built on another system. It encrypts for real: AES-GCM
// under a key derived from a random per-user key file and the caller's entropy.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var result = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(DeriveKey(optionalEntropy), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        nonce.CopyTo(result, 0);
        return result;
    }

    /// <summary>
    /// Altered bytes, another user's key or other entropy fail the tag check and throw
    /// CryptographicException, as DPAPI does.
    /// </summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(optionalEntropy), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    /// <summary>
    /// The entropy is bound in by keying HMAC-SHA256 with the user key, so each entropy gets its own
    /// AES key.
    /// </summary>
    private static byte[] DeriveKey(byte[]? entropy) => HMACSHA256.HashData(UserKey(), entropy ?? []);

    /// <summary>
    /// Made on first use, readable and writable by its owner only. The folder is read on every call,
    /// so a changed local application data folder gets its own key.
    /// </summary>
    private static byte[] UserKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProtectedDataStandIn");
        var path = Path.Combine(folder, "user.key");
        if (File.Exists(path)) return Convert.FromBase64String(File.ReadAllText(path, Encoding.ASCII));
        Directory.CreateDirectory(folder);
        var key = RandomNumberGenerator.GetBytes(32);
        using var stream = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
        stream.Write(Encoding.ASCII.GetBytes(Convert.ToBase64String(key)));
        return key;
    }
}
