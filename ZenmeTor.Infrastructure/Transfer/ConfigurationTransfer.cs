using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ZenmeTor.Core.Models;
using ZenmeTor.Security;

namespace ZenmeTor.Infrastructure.Transfer;

/// <summary>
/// Password is a char array rather than a string so the caller can clear it after use; the record
/// holds the caller's array, not a copy.
/// </summary>
public sealed record ExportOptions(bool IncludeCredentials, char[]? Password, bool IncludeSettings)
{
    public bool IncludeCredentials { get; init; } = IncludeCredentials;
    public char[]? Password { get; init; } = Password;
    public bool IncludeSettings { get; init; } = IncludeSettings;
}

public sealed record ExportResult(int Folders, int Connections, int Credentials)
{
    public int Folders { get; init; } = Folders;
    public int Connections { get; init; } = Connections;
    public int Credentials { get; init; } = Credentials;
}

public sealed class ImportPackage
{
    /// <summary>
    /// Only this assembly can build a package, so every instance wraps a file loaded here.
    /// </summary>
    internal ImportPackage(ExportFileDto file)
    {
        File = file;
    }

    /// <summary>
    /// Kept internal so callers see only the summary properties below and never the raw file
    /// contents.
    /// </summary>
    internal ExportFileDto File { get; }

    public DateTime ExportedUtc => File.ExportedUtc;
    public string? Application => File.Application;
    public int FolderCount => File.Folders.Count;
    public int ConnectionCount => File.Connections.Count;
    /// <summary>
    /// A package with no credentials section reports zero here, so use HasCredentials, not this
    /// count, to tell an absent section from an empty one.
    /// </summary>
    public int CredentialCount => File.Credentials?.Count ?? 0;
    /// <summary>
    /// True whenever the credentials section exists, even if it holds no entries.
    /// </summary>
    public bool HasCredentials => File.Credentials is not null;
    /// <summary>
    /// A settings section that is present but empty counts as having no settings.
    /// </summary>
    public bool HasSettings => File.Settings is { Count: > 0 };
}

public sealed record ImportPreview(ImportPackage Package, int Duplicates, int Invalid)
{
    public ImportPackage Package { get; init; } = Package;
    public int Duplicates { get; init; } = Duplicates;
    public int Invalid { get; init; } = Invalid;
}

public sealed record ImportOptions(bool SkipDuplicates, string? RootFolderName, bool ImportCredentials, char[]? Password, bool ImportSettings)
{
    public bool SkipDuplicates { get; init; } = SkipDuplicates;
    public string? RootFolderName { get; init; } = RootFolderName;
    public bool ImportCredentials { get; init; } = ImportCredentials;
    public char[]? Password { get; init; } = Password;
    public bool ImportSettings { get; init; } = ImportSettings;
}

public sealed record ImportReport(
    int FoldersCreated,
    int ConnectionsImported,
    int DuplicatesSkipped,
    int InvalidSkipped,
    int CredentialsImported,
    string? Theme,
    IReadOnlyList<string> Warnings)
{
    public int FoldersCreated { get; init; } = FoldersCreated;
    public int ConnectionsImported { get; init; } = ConnectionsImported;
    public int DuplicatesSkipped { get; init; } = DuplicatesSkipped;
    public int InvalidSkipped { get; init; } = InvalidSkipped;
    public int CredentialsImported { get; init; } = CredentialsImported;
    public string? Theme { get; init; } = Theme;
    /// <summary>
    /// Holds the messages for items that were skipped or only partly imported, and is empty when
    /// there were none.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Warnings;
}

public sealed class ConfigurationTransferException : Exception
{
    public ConfigurationTransferException()
    {
    }

    public ConfigurationTransferException(string message)
        : base(message)
    {
    }

    public ConfigurationTransferException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
