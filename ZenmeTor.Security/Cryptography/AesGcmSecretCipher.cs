using System.Security.Cryptography;

namespace ZenmeTor.Security.Cryptography;

/// <summary>
/// Chiffrement AES-256-GCM d'un secret en une enveloppe autonome : nonce (12 octets), texte chiffré,
/// tag (16 octets).
/// </summary>
public static class AesGcmSecretCipher
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Chiffre <paramref name="plain"/> sous un nonce neuf, lié aux données associées.</summary>
    public static byte[] Encrypt(byte[] plain, byte[] key, byte[] associatedData)
    {
        var blob = new byte[NonceSize + plain.Length + TagSize];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(NonceSize + plain.Length), associatedData);
        return blob;
    }

    /// <summary>
    /// Déchiffre une enveloppe de <see cref="Encrypt"/> ; lève <see cref="CryptographicException"/>
    /// si la clé, les données associées ou l'enveloppe ne concordent pas.
    /// </summary>
    public static byte[] Decrypt(byte[] blob, byte[] key, byte[] associatedData)
    {
        if (blob.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Enveloppe chiffrée tronquée.");
        }

        var length = blob.Length - NonceSize - TagSize;
        var plain = new byte[length];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize, length), blob.AsSpan(NonceSize + length), plain, associatedData);
        return plain;
    }
}
