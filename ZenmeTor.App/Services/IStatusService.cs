namespace ZenmeTor.App.Services;

/// <summary>
/// Surface unique du message d'état de fenêtre. Plusieurs abonnés (arborescence, onglets, saisie) y
/// publient des messages ; la barre d'état et le tiroir de notifications ne les lisent qu'ici.
/// </summary>
public interface IStatusService
{
    string Message { get; }

    StatusSeverity Severity { get; }

    /// <summary>
    /// Replaces the current message and severity; the last publisher wins, with no queue.
    /// </summary>
    void Set(string message, StatusSeverity severity = StatusSeverity.Info);
}

/// <summary>
/// Ordered from least to most serious.
/// </summary>
public enum StatusSeverity
{
    Info,
    Success,
    Warning,
    Error
}
