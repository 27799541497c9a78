using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Vnc;

/// <summary>Éditeur des paramètres VNC (partage du bureau, délai de connexion).</summary>
public sealed partial class VncSettingsEditor : ObservableObject, IProtocolSettingsEditor
{
    private readonly VncSettings _original;
    private FrameworkElement? _view;

    /// <summary>Crée l'éditeur pré-rempli depuis les paramètres courants.</summary>
    public VncSettingsEditor(VncSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _original = settings;
        Shared = settings.Shared;
        TimeoutText = settings.ConnectTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
    }

    /// <inheritdoc />
    public FrameworkElement View => _view ??= new VncSettingsView { DataContext = this };

    /// <summary>Partage le bureau avec les autres clients connectés.</summary>
    [ObservableProperty] public partial bool Shared { get; set; }

    /// <summary>Délai de connexion en secondes (texte).</summary>
    [ObservableProperty] public partial string TimeoutText { get; set; }

    /// <inheritdoc />
    public IReadOnlyList<string> Validate()
    {
        var (settings, errors) = Build();
        return [.. errors, .. settings.Validate()];
    }

    /// <inheritdoc />
    public string Serialize() => Build().Settings.Serialize();

    private (VncSettings Settings, List<string> Errors) Build()
    {
        var errors = new List<string>();
        if (!int.TryParse(TimeoutText, NumberStyles.None, CultureInfo.InvariantCulture, out var timeout))
        {
            errors.Add("Valeur numérique invalide pour : délai de connexion.");
            timeout = _original.ConnectTimeoutSeconds;
        }

        return (new VncSettings { Shared = Shared, ConnectTimeoutSeconds = timeout }, errors);
    }
}
