namespace ZenmeTor.App.Services;

/// <summary>
/// Mot de passe saisi dans une fenêtre de session, à enregistrer au coffre-fort.
/// </summary>
public sealed class PasswordCapturedEventArgs(Guid connectionId, string? username, char[] secret) : EventArgs
{
    public Guid ConnectionId { get; } = connectionId;

    public string? Username { get; } = username;

    /// <summary>Détenu jusqu'à ce que le service ait décidé de l'enregistrer ou non.</summary>
    public char[] Secret { get; } = secret;
}
