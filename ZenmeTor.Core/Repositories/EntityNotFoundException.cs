using System;

namespace ZenmeTor.Core.Repositories;

/// <summary>
/// Levée quand une opération cible une entité absente de la base (identifiant inconnu).
/// </summary>
public sealed class EntityNotFoundException : Exception
{
    /// <summary>
    /// Carries no entity id; callers put it in the message.
    /// </summary>
    public EntityNotFoundException()
    {
    }

    public EntityNotFoundException(string message)
        : base(message)
    {
    }

    public EntityNotFoundException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
