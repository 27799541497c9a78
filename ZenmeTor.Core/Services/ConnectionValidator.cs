using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Services;

/// <summary>Valide les données saisies pour une connexion.</summary>
public static class ConnectionValidator
{
    /// <summary>Longueur maximale du nom.</summary>
    public const int MaxNameLength = 200;

    /// <summary>Longueur maximale de l'hôte.</summary>
    public const int MaxHostLength = 255;

    /// <summary>Longueur maximale du nom d'utilisateur.</summary>
    public const int MaxUsernameLength = 256;

    /// <summary>Longueur maximale de la description.</summary>
    public const int MaxDescriptionLength = 4000;

    /// <summary>Longueur maximale d'une étiquette.</summary>
    public const int MaxTagLength = 50;

    /// <summary>Retourne la liste des anomalies (vide si la connexion est valide).</summary>
    public static IReadOnlyList<string> Validate(ConnectionEntry connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Collects every problem instead of stopping at the first, so all messages can be shown
        // together.
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(connection.Name))
        {
            errors.Add("Le nom est obligatoire.");
        }
        else if (connection.Name.Length > MaxNameLength)
        {
            errors.Add($"Le nom ne doit pas dépasser {MaxNameLength} caractères.");
        }

        if (string.IsNullOrWhiteSpace(connection.Host))
        {
            errors.Add("L'adresse (IP ou DNS) est obligatoire.");
        }
        else if (!IsValidHost(connection.Host))
        {
            errors.Add("L'adresse n'est ni une adresse IP ni un nom DNS valide.");
        }

        // Valid range is 1 to 65535; 0 is rejected.
        if (connection.Port is < 1 or > 65_535)
        {
            errors.Add("Le port doit être compris entre 1 et 65535.");
        }

        // Rejects numeric values cast to ProtocolType that are not named members.
        if (!Enum.IsDefined(connection.Protocol))
        {
            errors.Add("Le protocole est invalide.");
        }

        // A null username or description is allowed; only the length is limited.
        if (connection.Username?.Length > MaxUsernameLength)
        {
            errors.Add($"Le nom d'utilisateur ne doit pas dépasser {MaxUsernameLength} caractères.");
        }

        if (connection.Description?.Length > MaxDescriptionLength)
        {
            errors.Add($"La description ne doit pas dépasser {MaxDescriptionLength} caractères.");
        }

        // One message covers any number of over-long tags.
        if (connection.Tags.Any(t => t.Length > MaxTagLength))
        {
            errors.Add($"Une étiquette ne doit pas dépasser {MaxTagLength} caractères.");
        }

        // A null colour means none. Otherwise it must be exactly "#" plus six hex digits in either
        // case, e.g. "#1A2b3C".
        if (connection.Color is not null && !IsValidColor(connection.Color))
        {
            errors.Add("La couleur doit être au format #RRGGBB.");
        }

        return errors;
    }

    /// <summary>Indique si la valeur est une adresse IP (v4/v6) ou un nom DNS plausible.</summary>
    public static bool IsValidHost(string host)
    {
        // Length is checked on the raw value, so the brackets of an IPv6 address count toward the
        // 255 limit.
        if (string.IsNullOrWhiteSpace(host) || host.Length > MaxHostLength)
        {
            return false;
        }

        var trimmed = host.Trim();
        // Leading or trailing whitespace makes the host invalid rather than being trimmed away.
        if (trimmed.Length != host.Length)
        {
            return false;
        }

        // IPv6 transportée entre crochets : on les retire pour validation.
        var candidate = trimmed.StartsWith('[') && trimmed.EndsWith(']')
            ? trimmed[1..^1]
            : trimmed;

        // Any other result (Basic, Unknown) is rejected.
        var type = Uri.CheckHostName(candidate);
        return type is UriHostNameType.IPv4 or UriHostNameType.IPv6 or UriHostNameType.Dns;
    }

    /// <summary>Indique si la valeur est une couleur hexadécimale RRGGBB.</summary>
    public static bool IsValidColor(string color) =>
        color.Length == 7 && color[0] == '#' && color.AsSpan(1).ContainsOnlyHex();

    private static bool ContainsOnlyHex(this ReadOnlySpan<char> span)
    {
        foreach (var ch in span)
        {
            if (!char.IsAsciiHexDigit(ch))
            {
                return false;
            }
        }

        return true;
    }
}
