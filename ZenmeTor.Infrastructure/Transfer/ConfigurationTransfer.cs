/*
 * Defines the option, result and preview records passed into and out of a configuration export or
 * import, plus an exception type for this area. ImportPackage wraps a parsed export file and
 * exposes only read-only summaries of it: its counts and whether credentials or settings are
 * present.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ZenmeTor.Core.Models;
using ZenmeTor.Security;

namespace ZenmeTor.Infrastructure.Transfer;

public sealed record ExportOptions(bool IncludeCredentials, char[]? Password, bool IncludeSettings);

public sealed record ExportResult(int Folders, int Connections, int Credentials);

public sealed class ImportPackage
{
    internal ImportPackage(ExportFileDto file)
    {
        File = file;
    }

    internal ExportFileDto File { get; }

    public DateTime ExportedUtc => File.ExportedUtc;
    public string? Application => File.Application;
    public int FolderCount => File.Folders.Count;
    public int ConnectionCount => File.Connections.Count;
    /// <summary>
    /// Reports 0 when the file has no credential list, so a missing list and an empty one give the
    /// same count, and only HasCredentials tells them apart.
    /// </summary>
    public int CredentialCount => File.Credentials?.Count ?? 0;
    public bool HasCredentials => File.Credentials is not null;
    /// <summary>
    /// True only for a settings collection that is present and has at least one entry.
    /// </summary>
    public bool HasSettings => File.Settings is { Count: > 0 };
}

public sealed record ImportPreview(ImportPackage Package, int Duplicates, int Invalid);

public sealed record ImportOptions(bool SkipDuplicates, string? RootFolderName, bool ImportCredentials, char[]? Password, bool ImportSettings);

/// <param name="Warnings">
/// Holds the messages for items that were skipped or only partly imported, and is empty when
/// there were none.
/// </param>
public sealed record ImportReport(
    int FoldersCreated,
    int ConnectionsImported,
    int DuplicatesSkipped,
    int InvalidSkipped,
    int CredentialsImported,
    string? Theme,
    IReadOnlyList<string> Warnings);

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
