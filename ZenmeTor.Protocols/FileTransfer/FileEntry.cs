using System.Globalization;

namespace ZenmeTor.Protocols.FileTransfer;

/// <summary>Un élément d'un panneau d'explorateur (fichier, dossier ou lecteur).</summary>
public sealed class FileEntry
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public bool IsDirectory { get; init; }
    /// <summary>Lecteur local (C:, D:, …) — dernier niveau navigable avant « Ce PC ».</summary>
    public bool IsDrive { get; init; }
    /// <summary>Taille en octets, −1 si inconnue (dossier ou FTP sans liste longue).</summary>
    public long Size { get; init; } = -1;
    public DateTime? Modified { get; init; }

    /// <summary>Glyphe Segoe Fluent Icons : dossier, lecteur ou fichier.</summary>
    public string Glyph => IsDrive ? "\uEDA2" : IsDirectory ? "\uE8B7" : "\uE8A5";
    /// <summary>
    /// Directories and unknown sizes (−1) show an empty cell, while a zero-byte file still gets a
    /// formatted size.
    /// </summary>
    public string SizeText => IsDirectory || Size < 0 ? string.Empty : FileSizeFormatter.Format(Size);
    /// <summary>
    /// A missing date gives an empty cell; "g" is the short date and time of the current culture.
    /// </summary>
    public string ModifiedText => Modified?.ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// Text views that show the entry directly display only the name.
    /// </summary>
    public override string ToString() => Name;
}
