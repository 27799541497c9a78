// Doublure de DPAPI (System.Security.Cryptography.ProtectedData, Windows) pour les autres systèmes :
// les octets sont scellés en AES-256-GCM sous une clé aléatoire propre à l'utilisateur, gardée dans
// son profil (~/.config/zenmeTor-dpapi/user.key, droits 600, créée au premier usage). Des données
// scellées sous une autre clé lèvent CryptographicException, comme DPAPI pour un autre compte.
namespace System.Security.Cryptography;

/// <summary>Portée de la protection (la doublure scelle toujours sous la clé de l'utilisateur).</summary>
public enum DataProtectionScope
{
    CurrentUser,
}

/// <summary>Protect/Unprotect à la manière de DPAPI.</summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly Lazy<byte[]> UserKey = new(LoadOrCreateKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + userData.Length + TagSize];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using var aes = new AesGcm(UserKey.Value, TagSize);
        aes.Encrypt(blob.AsSpan(0, NonceSize), userData, blob.AsSpan(NonceSize, userData.Length), blob.AsSpan(NonceSize + userData.Length), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var length = encryptedData.Length - NonceSize - TagSize;
        if (length < 0)
        {
            throw new CryptographicException("Données protégées invalides.");
        }

        var plain = new byte[length];
        using var aes = new AesGcm(UserKey.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize, length), encryptedData.AsSpan(NonceSize + length), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadOrCreateKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "zenmeTor-dpapi");
        var path = Path.Combine(folder, "user.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder);
            using var stream = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            stream.Write(RandomNumberGenerator.GetBytes(32));
        }

        return File.ReadAllBytes(path);
    }
}
