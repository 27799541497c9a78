namespace ZenmeTor.App.Services;

/// <summary>
/// Cycle de vie de l'application pour les réglages qui ne prennent pas effet immédiatement.
/// </summary>
public interface IApplicationLifetime
{
    /// <summary>
    /// Ferme l'application puis la relance.
    /// </summary>
    void Restart();
}
