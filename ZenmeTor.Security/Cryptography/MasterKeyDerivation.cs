using System.Security.Cryptography;
using System.Text;

namespace ZenmeTor.Security.Cryptography;

/// <summary>Dérivation d'une clé AES-256 depuis un mot de passe (PBKDF2-HMAC-SHA256).</summary>
public static class MasterKeyDerivation
{
    /// <summary>Taille de la clé dérivée, en octets.</summary>
    private const int KeySize = 32;

    /// <summary>Taille du sel, en octets.</summary>
    private const int SaltSize = 16;

    /// <summary>Tire un sel aléatoire.</summary>
    public static byte[] GenerateSalt() => RandomNumberGenerator.GetBytes(SaltSize);

    /// <summary>Dérive la clé de 32 octets du mot de passe (encodé en UTF-8) ; à effacer après usage.</summary>
    public static byte[] DeriveKey(char[] password, byte[] salt, int iterations)
    {
        var utf8 = Encoding.UTF8.GetBytes(password);
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(utf8, salt, iterations, HashAlgorithmName.SHA256, KeySize);
        }
        finally
        {
            SensitiveData.Wipe(utf8);
        }
    }
}
