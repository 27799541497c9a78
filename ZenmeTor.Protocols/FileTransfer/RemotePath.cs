namespace ZenmeTor.Protocols.FileTransfer;

/// <summary>Chemins distants, toujours séparés par « / ».</summary>
public static class RemotePath
{
    /// <summary>Dossier parent ; null à la racine ou pour un nom sans dossier.</summary>
    public static string? Parent(string path)
    {
        var trimmed = path.TrimEnd('/');
        var index = trimmed.LastIndexOf('/');
        if (index < 0)
        {
            return null;
        }

        // "/home" has the root as parent; the root itself ("/" trims to "") has none.
        return index == 0 ? "/" : trimmed[..index];
    }

    /// <summary>Joint un dossier et un nom ou un chemin relatif (« a/b »).</summary>
    public static string Combine(string directory, string relative)
    {
        relative = relative.TrimStart('/');
        if (string.IsNullOrEmpty(directory))
        {
            return relative;
        }

        return directory.TrimEnd('/') + "/" + relative;
    }

    /// <summary>Vrai pour un nom d'élément utilisable : ni vide, ni « . », ni « .. », sans « / ».</summary>
    public static bool IsValidName(string name)
    {
        var trimmed = name.Trim();
        return trimmed.Length > 0 && trimmed is not "." and not ".." && !trimmed.Contains('/');
    }
}
