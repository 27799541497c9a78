namespace ZenmeTor.Security.Cryptography;

/// <summary>Effacement des secrets gardés en mémoire.</summary>
public static class SensitiveData
{
    /// <summary>Remet à zéro le tableau (sans effet sur <c>null</c>).</summary>
    public static void Wipe(byte[]? data)
    {
        if (data is not null)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(data);
        }
    }

    /// <summary>Remet à zéro le tableau (sans effet sur <c>null</c>).</summary>
    public static void Wipe(char[]? data)
    {
        if (data is not null)
        {
            Array.Clear(data);
        }
    }
}
