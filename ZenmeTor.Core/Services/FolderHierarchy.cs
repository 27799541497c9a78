using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Services;

/// <summary>Calculs d'arbre de dossiers (cycles, descendance, chemin, ordre).</summary>
public static class FolderHierarchy
{
    /// <summary>
    /// Indique si déplacer <paramref name="folderId"/> sous <paramref name="candidateId"/>
    /// créerait un cycle (le candidat étant le dossier lui-même ou l'un de ses descendants).
    /// </summary>
    public static bool IsSelfOrDescendant(
        IEnumerable<ConnectionFolder> folders, Guid folderId, Guid candidateId)
    {
        // ToDictionary throws if two folders share an id.
        var parents = folders.ToDictionary(f => f.Id, f => f.ParentId);
        Guid? current = candidateId;
        // Bounds the walk by the folder count, so a cycle in stored parent links ends with false
        // instead of looping forever.
        var guard = 0;
        while (current is { } id)
        {
            if (id == folderId)
            {
                return true;
            }

            // A candidate chain that reaches an unknown id ends the walk, and the candidate is
            // treated as not a descendant.
            if (++guard > parents.Count || !parents.TryGetValue(id, out current))
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>Retourne l'ensemble du dossier et de tous ses descendants.</summary>
    public static IReadOnlySet<Guid> GetSelfAndDescendants(IEnumerable<ConnectionFolder> folders, Guid folderId)
    {
        var byParent = folders.Where(f => f.ParentId is not null).ToLookup(f => f.ParentId!.Value);
        // Always contains folderId, even if no folder has that id. The set also marks visited ids,
        // so a parent cycle cannot revisit children.
        HashSet<Guid> result = [folderId];
        Stack<Guid> stack = new();
        stack.Push(folderId);
        while (stack.Count > 0)
        {
            foreach (var child in byParent[stack.Pop()])
            {
                if (result.Add(child.Id))
                {
                    stack.Push(child.Id);
                }
            }
        }

        return result;
    }

    /// <summary>Construit le chemin lisible (dossier/.../dossier) d'un dossier.</summary>
    public static string GetPath(
        IReadOnlyDictionary<Guid, ConnectionFolder> folders, Guid folderId, string separator = " / ")
    {
        List<string> parts = [];
        Guid? current = folderId;
        var guard = 0;
        // A missing folder ends the path early, so an unknown id gives an empty string. The guard
        // stops a parent cycle after at most Count + 1 names.
        while (current is not null && folders.TryGetValue(current.Value, out var folder) && guard++ <= folders.Count)
        {
            parts.Add(folder.Name);
            current = folder.ParentId;
        }

        // Names are collected leaf to root; reversing puts the root first, e.g. "Clients / Paris /
        // Web".
        parts.Reverse();
        return string.Join(separator, parts);
    }
}
