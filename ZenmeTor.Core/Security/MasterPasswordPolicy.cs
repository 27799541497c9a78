using System;
using System.Collections.Generic;

namespace ZenmeTor.Core.Security;

/// <summary>
/// Politique de validation du mot de passe maître.
/// </summary>
/// <remarks>
/// Le seul contrôle retenu est la longueur minimale. Aucune exigence de complexité n'est imposée.
/// </remarks>
public static class MasterPasswordPolicy
{
    /// <summary>Longueur minimale du mot de passe maître.</summary>
    public const int MinimumLength = 7;

    /// <summary>
    /// Valide un mot de passe maître ; retourne les anomalies éventuelles, vide si valide.
    /// </summary>
    public static IReadOnlyList<string> Validate(ReadOnlySpan<char> password)
    {
        // Counts UTF-16 chars, so a character outside the BMP counts as two.
        if (password.Length < MinimumLength)
        {
            return [$"Le mot de passe maître doit contenir au moins {MinimumLength} caractères."];
        }

        // Empty result means valid; callers test for an empty list, not null.
        return Array.Empty<string>();
    }
}
