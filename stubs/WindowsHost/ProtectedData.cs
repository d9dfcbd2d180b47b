// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData): the CurrentUser scope
// is done with AES-GCM under a random key made once per user and kept in a file in the user's
// profile that only the user can read. The entropy is bound in as associated data, so another
// key, other entropy or a damaged blob fails with CryptographicException.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));

        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(blob.AsSpan(0, NonceSize), userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is invalid.");
        }

        var plainData = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plainData, optionalEntropy);
        return plainData;
    }

    // This file is compiled off Windows only, where UnixCreateMode is supported.
#pragma warning disable CA1416
    private static byte[] UserKey()
    {
        var keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".syvonia-dpapi-standin.key");
        if (!File.Exists(keyPath))
        {
            using var keyFile = new FileStream(keyPath, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            keyFile.Write(RandomNumberGenerator.GetBytes(32));
        }

        return File.ReadAllBytes(keyPath);
    }
#pragma warning restore CA1416
}
