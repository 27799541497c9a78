using System;

namespace ZenmeTor.Core.Security;

/// <summary>
/// Un mot de passe précédent, sans sa valeur confidentielle.
/// </summary>
public sealed record PasswordHistoryEntry(Guid Id, string? Username, DateTime ReplacedUtc);
