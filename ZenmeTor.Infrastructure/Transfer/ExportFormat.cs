using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenmeTor.Infrastructure.Transfer;

/// <summary>
/// Constants and helpers shared by the export and import services. Pulled out into
/// its own class so the format spec lives in one place — schema or filter changes
/// only need to land here.
/// </summary>
internal static class ExportFormat
{
    /// <summary>Magic value at the top of every exported file.</summary>
    public const string FormatName = "ZenmeTor.Export";

    /// <summary>Older magic value for the file header, still accepted when reading.</summary>
    public const string LegacyFormatName = "NexusRemote.Export";

    /// <summary>Bumped only when the shape of the JSON envelope changes.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Key-derivation identifier written into the file. Changing the string changes the format, so
    /// readers must keep recognizing it.
    /// </summary>
    public const string Kdf = "PBKDF2-HMAC-SHA256";

    /// <summary>
    /// Refuse files larger than this BEFORE parsing or decrypting
    /// anything. Real exports should be a few KB; this guards against accidentally
    /// loading a million-entry blob into memory.
    /// </summary>
    public const long MaxFileSize = 50 * 1024 * 1024;

    /// <summary>Setting key for the active theme name.</summary>
    public const string ThemeSetting = "ui.theme";

    /// <summary>Setting key for vault auto-lock minutes.</summary>
    public const string AutoLockSetting = "vault.autoLockMinutes";

    /// <summary>
    /// AEAD additional authenticated data — binds the encrypted credential set to
    /// this format so it can never be confused with payloads from another app.
    /// </summary>
    public static readonly byte[] CredentialsAssociatedData =
        "NexusRemote.Export.Credentials.v1"u8.ToArray();

    /// <summary>
    /// Shared so export and import read and write the same shape. Camel case must match on both
    /// sides, and null fields are left out, so readers must treat a missing property as null.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
