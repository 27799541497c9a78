using System.Security.Cryptography;

namespace ZenmeTor.Infrastructure;

/// <summary>
/// Files and Bytes are 0 whenever Success is false.
/// </summary>
public sealed record DataMoveResult(bool Success, string Message, int Files, long Bytes);

/// <summary>
/// Déplace le contenu d'un dossier de données vers un autre, prudemment.
///
/// L'original n'est supprimé qu'après que chaque fichier a été copié, relu
/// et validé par empreinte — sinon en cas d'erreur les données ne sont plus que dans la
/// destination, dont rien ne confirme qu'elle est bonne.
/// </summary>
public static class DataMover
{
    /// <summary>
    /// The source is deleted only after every file has been copied and verified. Paths in excluded
    /// are relative to the source.
    /// </summary>
    public static DataMoveResult Move(
        string source,
        string target,
        IReadOnlyCollection<string> excluded)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        ArgumentNullException.ThrowIfNull(excluded);

        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);

        if (!Directory.Exists(source))
        {
            return new DataMoveResult(false,
                $"Déplacement des données annulé : le dossier source « {source} » est introuvable.", 0, 0);
        }

        // The list is taken once. Only these files are copied and later deleted. Exclusions match
        // relative paths, so "location.json" only skips the top-level file.
        var files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
            .Where(file => !excluded.Contains(Path.GetRelativePath(source, file), StringComparer.OrdinalIgnoreCase))
            .ToList();

        var copied = new List<string>();
        // Recorded before any copy so a rollback removes the target root only if this move created
        // it.
        var targetCreated = !Directory.Exists(target);

        long bytes = 0;
        try
        {
            foreach (var file in files)
            {
                var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // overwrite: false makes an existing destination file throw, which triggers the
                // rollback instead of replacing it.
                File.Copy(file, destination, overwrite: false);
                // The file is added before verification so a mismatched copy is removed by the
                // rollback too.
                copied.Add(destination);

                if (!SameContent(file, destination))
                {
                    throw new IOException($"La copie de « {Path.GetFileName(file)} » ne correspond pas à l'original.");
                }

                bytes += new FileInfo(file).Length;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Rollback(copied, target, targetCreated);
            return new DataMoveResult(false,
                $"Déplacement des données vers « {target} » annulé ({exception.Message}). " +
                $"Les données sont restées dans « {source} ».", 0, 0);
        }

        // Tout a été copié et vérifié : seulement alors on retire l'original.
        var leftover = 0;
        foreach (var file in files)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Les données sont déjà en sécurité à destination : on se contente de le signaler.
                leftover++;
            }
        }

        // With exclusions, the excluded file stays in the source, so the root is kept.
        RemoveEmptyDirectories(source, removeRoot: excluded.Count == 0);

        // Integer division: 1,500 bytes is reported as 1 Ko.
        var message = $"Données déplacées de « {source} » vers « {target} » ({files.Count} fichier(s), {bytes / 1024} Ko, contenu vérifié).";
        if (leftover > 0)
        {
            message += $" {leftover} fichier(s) d'origine n'ont pas pu être supprimés.";
        }

        return new DataMoveResult(true, message, files.Count, bytes);
    }

    private static bool SameContent(string a, string b)
    {
        using var sa = File.OpenRead(a);
        using var sb = File.OpenRead(b);
        // Lengths are compared first, and && skips hashing when they differ.
        return sa.Length == sb.Length
            && SHA256.HashData(sa).SequenceEqual(SHA256.HashData(sb));
    }

    /// <summary>N'efface que les fichiers copiés, puis les dossiers restés vides.</summary>
    private static void Rollback(List<string> copied, string target, bool createdTarget)
    {
        // Only files copied by this call are deleted. Anything already in the target is left
        // alone.
        foreach (var file in copied)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Rien de mieux à faire en rollback que de laisser le fichier.
            }
        }

        if (Directory.Exists(target))
        {
            RemoveEmptyDirectories(target, removeRoot: createdTarget);
        }
    }

    /// <summary>Supprime les dossiers vides, du plus profond vers la racine (les dossiers non vides ne bloquent rien).</summary>
    private static void RemoveEmptyDirectories(string root, bool removeRoot)
    {
        // Longest paths first: a child path is always longer than its parent, so children are
        // emptied before their parents are checked.
        foreach (var directory in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                     .OrderByDescending(dir => dir.Length))
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Un dossier verrouillé par un logiciel de sauvegarde n'est pas un échec du déplacement.
            }
        }

        // The root is checked only after its subfolders have been removed.
        if (removeRoot && !Directory.EnumerateFileSystemEntries(root).Any())
        {
            try
            {
                Directory.Delete(root);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
