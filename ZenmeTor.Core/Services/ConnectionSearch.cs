/*
 * Decides whether a connection entry passes an optional protocol filter and a free-text query. The
 * query is split into terms, and every term must match at least one field, so terms combine with
 * AND while fields combine with OR.
 */
using ZenmeTor.Core.Models;

namespace ZenmeTor.Core.Services;

/// <summary>Recherche multi-termes (nom, étiquette, hôte, protocole) pour les connexions.</summary>
public static class ConnectionSearch
{
    /// <summary>Indique si la connexion correspond à la requête et au filtre de protocole.</summary>
    public static bool Matches(ConnectionEntry connection, string? query, ProtocolType? protocolFilter = null)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // A null filter accepts every protocol, and a filtered-out entry is rejected before the
        // query is looked at.
        if (protocolFilter is { } protocol && connection.Protocol != protocol)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        // Only spaces separate terms, so "web prod" gives two terms, and an entry named "web-1"
        // tagged "prod" matches both.
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var term in terms)
        {
            if (!MatchesTerm(connection, term))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The protocol short name must equal the whole term, while the other fields match on any
    /// substring.
    /// </summary>
    private static bool MatchesTerm(ConnectionEntry c, string term) =>
        Contains(c.Name, term)
            || Contains(c.Host, term)
            || Contains(c.Username, term)
            || Contains(c.Description, term)
            || c.Tags.Any(t => Contains(t, term))
            || string.Equals(ProtocolDefaults.GetShortName(c.Protocol), term, StringComparison.OrdinalIgnoreCase);

    private static bool Contains(string? value, string term) =>
        value is not null && value.Contains(term, StringComparison.CurrentCultureIgnoreCase);
}
