namespace ZenmeTor.Security.Cryptography;

/// <summary>Protège une clé par le compte de l'utilisateur (DPAPI sous Windows).</summary>
public interface IKeyProtector
{
    /// <summary>Scelle les octets pour l'utilisateur courant.</summary>
    byte[] Protect(byte[] data);

    /// <summary>Ouvre des octets scellés ; lève <see cref="System.Security.Cryptography.CryptographicException"/> s'ils l'ont été pour un autre compte.</summary>
    byte[] Unprotect(byte[] data);
}
