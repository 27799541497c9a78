using System.Security.Cryptography;

namespace ZenmeTor.Security.Cryptography;

/// <summary>Protection par DPAPI, limitée à l'utilisateur Windows courant.</summary>
public sealed class DpapiKeyProtector : IKeyProtector
{
    /// <inheritdoc />
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    /// <inheritdoc />
    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
