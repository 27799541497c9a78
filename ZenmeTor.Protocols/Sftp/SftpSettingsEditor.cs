/*
 * Edits SFTP settings through text fields bound to a view that is created on first use, and
 * rebuilds a fresh SftpSettings from those fields on each Validate or Serialize call. Build turns
 * the number fields from text back into integers through SshSettingsEditor.ParseInt, which
 * collects any parse errors. Validate reports those errors together with the range checks of the
 * rebuilt settings. The settings passed in are only read here.
 */
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeTor.Protocols.Ssh;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Sftp;

/// <summary>Éditeur de paramètres SFTP (authentification, délai, transferts, dossier local).</summary>
public sealed partial class SftpSettingsEditor : ObservableObject, IProtocolSettingsEditor
{
    /// <summary>
    /// Read only by Build, which passes its timeout and parallel counts to ParseInt along with the
    /// typed text.
    /// </summary>
    private readonly SftpSettings _original;
    /// <summary>
    /// Created by the first read of View and reused afterwards, so every caller binds to the same
    /// view.
    /// </summary>
    private FrameworkElement? _view;

    /// <summary>Crée l'éditeur pré-rempli depuis les paramètres courants.</summary>
    public SftpSettingsEditor(SftpSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _original = settings;

        AuthenticationModes = SshSettingsEditor.AuthenticationModeOptions;
        // First throws if the stored mode has no matching option.
        SelectedAuthenticationMode = AuthenticationModes.First(m => m.Mode == settings.AuthenticationMode);
        // A null path shows as empty text, and Build turns blank text back into null, so an
        // unchanged null survives a round trip.
        PrivateKeyPath = settings.PrivateKeyPath ?? string.Empty;
        // Invariant culture keeps plain digits whatever the interface culture is.
        TimeoutText = settings.ConnectTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        ParallelText = settings.MaxParallelTransfers.ToString(CultureInfo.InvariantCulture);
        LocalDirectory = settings.LocalDirectory;
    }

    /// <inheritdoc />
    public FrameworkElement View => _view ??= new SftpSettingsView { DataContext = this };

    /// <summary>Modes d'authentification disponibles.</summary>
    public IReadOnlyList<AuthenticationModeOption> AuthenticationModes { get; }

    /// <summary>Mode d'authentification sélectionné.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPrivateKey))]
    public partial AuthenticationModeOption SelectedAuthenticationMode { get; set; }

    /// <summary>Indique si le mode clé privée est actif (révèle le chemin de la clé).</summary>
    public bool IsPrivateKey => SelectedAuthenticationMode.Mode == SshAuthenticationMode.PrivateKey;

    /// <summary>Chemin de la clé privée.</summary>
    [ObservableProperty] public partial string PrivateKeyPath { get; set; }

    /// <summary>Délai de connexion en secondes (texte).</summary>
    [ObservableProperty] public partial string TimeoutText { get; set; }

    /// <summary>Nombre de transferts simultanés (texte).</summary>
    [ObservableProperty] public partial string ParallelText { get; set; }

    /// <summary>Dossier local ouvert au départ.</summary>
    [ObservableProperty] public partial string LocalDirectory { get; set; }

    /// <inheritdoc />
    public IReadOnlyList<string> Validate()
    {
        var (settings, errors) = Build();
        // Parse errors come first, then the range errors of the values that Build produced.
        return [.. errors, .. settings.Validate()];
    }

    /// <inheritdoc />
    public string Serialize() => Build().Settings.Serialize();

    /// <summary>
    /// Serialize ignores the error list and serializes whatever ParseInt returned.
    /// </summary>
    private (SftpSettings Settings, List<string> Errors) Build()
    {
        var errors = new List<string>();
        var settings = new SftpSettings
        {
            AuthenticationMode = SelectedAuthenticationMode.Mode,
            PrivateKeyPath = string.IsNullOrWhiteSpace(PrivateKeyPath) ? null : PrivateKeyPath.Trim(),
            ConnectTimeoutSeconds = SshSettingsEditor.ParseInt(TimeoutText, "délai de connexion", _original.ConnectTimeoutSeconds, errors),
            MaxParallelTransfers = SshSettingsEditor.ParseInt(ParallelText, "transferts simultanés", _original.MaxParallelTransfers, errors),
            LocalDirectory = LocalDirectory.Trim(),
        };
        return (settings, errors);
    }
}
