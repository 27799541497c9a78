namespace ZenmeTor.Core.Services;

/// <summary>Analyse la saisie libre d'étiquettes séparées par des virgules ou des points-virgules.</summary>
public static class TagParser
{
    private static readonly char[] Separators = [',', ';'];

    /// <summary>Découpe la saisie en étiquettes distinctes (ordre conservé, insensible à la casse).</summary>
    public static List<string> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // Names differing only in case keep the first spelling, and blank pieces are dropped.
        // Example: "Prod, prod;; web" gives ["Prod", "web"].
        return [.. text.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Formate des étiquettes pour affichage (séparées par des virgules).</summary>
    public static string Format(IEnumerable<string> tags) => string.Join(", ", tags);
}
