using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenmeTor.App.Services;

/// <summary>
/// Message de la barre d'état MVVM. Les messages multilignes sont ramenés sur une seule
/// ligne (lignes jointes par des espaces).
/// </summary>
public sealed partial class StatusService : ObservableObject, IStatusService
{
    [ObservableProperty]
    public partial string Message { get; private set; }

    [ObservableProperty]
    public partial StatusSeverity Severity { get; private set; }

    public StatusService(ILocalizer localizer)
    {
        this.Message = localizer["Status.Ready"];
    }

    public void Set(string message, StatusSeverity severity = StatusSeverity.Info)
    {
        // Example: "Erreur\r\n  disque plein \n" becomes "Erreur disque plein"; null becomes an
        // empty message.
        this.Message = string.Join(' ', (message ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        this.Severity = severity;
    }
}
