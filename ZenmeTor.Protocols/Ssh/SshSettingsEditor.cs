/*
 * Backs the SSH settings form. The editor copies an SshSettings into text and option properties
 * that the lazily created SshSettingsView binds to, and rebuilds a new SshSettings from them on
 * Validate or Serialize. A numeric field that fails to parse records an error and falls back to
 * the original value, so Serialize still produces output while Validate reports the problem.
 * Tunnel lines are parsed one by one; blank lines are skipped and each invalid line is reported by
 * its number. The list of authentication modes is static.
 */
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Ssh;

/// <summary>Mode d'authentification proposé dans la liste.</summary>
public sealed record AuthenticationModeOption(SshAuthenticationMode Mode, string Label)
{
    /// <inheritdoc />
    public override string ToString() => Label;
}

/// <summary>Éditeur de paramètres SSH (authentification, cadence, terminal, tunnels).</summary>
public sealed partial class SshSettingsEditor : ObservableObject, IProtocolSettingsEditor
{
    /// <summary>
    /// Read only by Build, as the fallback source when a numeric field fails to parse.
    /// </summary>
    private readonly SshSettings _original;
    /// <summary>
    /// Created on the first read of View and reused afterwards.
    /// </summary>
    private FrameworkElement? _view;

    /// <summary>Modes d'authentification proposés, partagés avec l'éditeur SFTP.</summary>
    internal static IReadOnlyList<AuthenticationModeOption> AuthenticationModeOptions { get; } =
    [
        new AuthenticationModeOption(SshAuthenticationMode.Password, "Mot de passe (demandé à la connexion)"),
        new AuthenticationModeOption(SshAuthenticationMode.PrivateKey, "Clé privée"),
        new AuthenticationModeOption(SshAuthenticationMode.KeyboardInteractive, "Keyboard-interactive (OTP, MFA…)"),
    ];

    /// <summary>Crée l'éditeur pré-rempli depuis les paramètres courants.</summary>
    public SshSettingsEditor(SshSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _original = settings;

        AuthenticationModes = AuthenticationModeOptions;
        // First throws if the saved mode has no entry in AuthenticationModeOptions, so every
        // SshAuthenticationMode value needs a matching option there.
        SelectedAuthenticationMode = AuthenticationModes.First(m => m.Mode == settings.AuthenticationMode);
        PrivateKeyPath = settings.PrivateKeyPath ?? string.Empty;
        KeepAliveText = settings.KeepAliveSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        TimeoutText = settings.ConnectTimeoutSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        FontSizeText = settings.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ScrollbackText = settings.ScrollbackLines.ToString(System.Globalization.CultureInfo.InvariantCulture);
        TerminalType = settings.TerminalType;
        // Joined with the platform newline. Build splits on '\n' and trims each line, so the '\r'
        // left over from "\r\n" is removed.
        TunnelsText = string.Join(System.Environment.NewLine, settings.Tunnels);
    }

    /// <inheritdoc />
    public FrameworkElement View => _view ??= new SshSettingsView { DataContext = this };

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

    /// <summary>Intervalle de cadence en secondes (texte).</summary>
    [ObservableProperty] public partial string KeepAliveText { get; set; }

    /// <summary>Délai de connexion en secondes (texte).</summary>
    [ObservableProperty] public partial string TimeoutText { get; set; }

    /// <summary>Taille de police du terminal (texte).</summary>
    [ObservableProperty] public partial string FontSizeText { get; set; }

    /// <summary>Taille de l'historique (texte).</summary>
    [ObservableProperty] public partial string ScrollbackText { get; set; }

    /// <summary>Type de terminal demandé au serveur.</summary>
    [ObservableProperty] public partial string TerminalType { get; set; }

    /// <summary>Tunnels TCP, un par ligne — format <c>portLocal:hôteDistant:portDistant</c>.</summary>
    [ObservableProperty] public partial string TunnelsText { get; set; }

    /// <inheritdoc />
    public IReadOnlyList<string> Validate()
    {
        var (settings, errors) = Build();
        // Editor errors come first, followed by SshSettings.Validate on the built object. Because
        // unparsed fields hold their fallback values, that second check sees the original numbers
        // for them.
        return [.. errors, .. settings.Validate()];
    }

    /// <inheritdoc />
    public string Serialize() => Build().Settings.Serialize();

    /// <summary>
    /// Builds a fresh SshSettings on each call, so neither Validate nor Serialize modifies
    /// _original. A blank key path becomes null, and a blank terminal type becomes xterm-256color.
    /// </summary>
    private (SshSettings Settings, List<string> Errors) Build()
    {
        var errors = new List<string>();
        var settings = new SshSettings
        {
            AuthenticationMode = SelectedAuthenticationMode.Mode,
            PrivateKeyPath = string.IsNullOrWhiteSpace(PrivateKeyPath) ? null : PrivateKeyPath.Trim(),
            KeepAliveSeconds = ParseInt(KeepAliveText, "keep-alive", _original.KeepAliveSeconds, errors),
            ConnectTimeoutSeconds = ParseInt(TimeoutText, "délai de connexion", _original.ConnectTimeoutSeconds, errors),
            FontSize = ParseInt(FontSizeText, "taille de police", _original.FontSize, errors),
            ScrollbackLines = ParseInt(ScrollbackText, "historique", _original.ScrollbackLines, errors),
            TerminalType = string.IsNullOrWhiteSpace(TerminalType) ? "xterm-256color" : TerminalType.Trim(),
        };

        var lineNumber = 0;
        foreach (var line in (TunnelsText ?? string.Empty).Split('\n'))
        {
            lineNumber++;
            var text = line.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            if (SshTunnel.TryParse(text, out var tunnel))
            {
                settings.Tunnels.Add(tunnel);
            }
            else
            {
                errors.Add($"Tunnel ligne {lineNumber} invalide (format attendu : portLocal:hôteDistant:portDistant).");
            }
        }

        return (settings, errors);
    }

    internal static int ParseInt(string? text, string field, int fallback, List<string> errors)
    {
        // NumberStyles.None accepts plain digits only, so "-5", " 30" and "1,000" all fail. Null
        // text and values beyond Int32 range, such as "99999999999", fail as well.
        if (int.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return value;
        }

        errors.Add($"Valeur numérique invalide pour : {field}.");
        // The original value is returned, so the built settings stay usable even though an error
        // is recorded.
        return fallback;
    }
}
