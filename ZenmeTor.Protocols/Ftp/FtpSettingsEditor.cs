/*
 * Settings editor that loads an FtpSettings and exposes its values as bindable choices and text.
 * Validate and Serialize each rebuild a fresh FtpSettings from the current values. Build copies
 * the protocol from the loaded settings and parses the two numeric texts; text that fails to parse
 * falls back to the loaded value and records an error. Validate returns those parse errors
 * followed by the built settings' own checks, while Serialize writes the built settings even when
 * errors exist. The view is created on first access and bound to this instance.
 */
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeTor.Core.Models;
using ZenmeTor.Protocols.Presentation;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Ftp;

/// <summary>
/// View model of the FTP / FTPS settings. Edits copies of the loaded values so
/// <see cref="Serialize"/> always writes a complete configuration.
/// </summary>
public sealed partial class FtpSettingsEditor : ObservableObject, IProtocolSettingsEditor
{
    private readonly FtpSettings _original;
    private FrameworkElement? _view;

    public FtpSettingsEditor(FtpSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        _original = settings;
        // Fixed from the loaded protocol and never changed by the editor.
        IsFtps = settings.Protocol == ProtocolType.Ftps;

        TlsModes = new[]
        {
            new Choice<FtpsMode>(FtpsMode.Explicit, "Explicite (AUTH TLS, port 21) — recommandé"),
            new Choice<FtpsMode>(FtpsMode.Implicit, "Implicite (port 990)"),
        };
        DataModes = new[]
        {
            new Choice<FtpDataMode>(FtpDataMode.Passive, "Passif (recommandé, compatible pare-feu/NAT)"),
            new Choice<FtpDataMode>(FtpDataMode.Active, "Actif"),
        };

        // First throws if a loaded mode has no matching entry in these two-item lists.
        SelectedTlsMode = TlsModes.First(m => m.Value == settings.TlsMode);
        SelectedDataMode = DataModes.First(m => m.Value == settings.DataMode);

        // Invariant culture matches the invariant parse in Parse, so an unedited value round-trips
        // unchanged.
        TimeoutText = settings.ConnectTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        ParallelText = settings.MaxParallelTransfers.ToString(CultureInfo.InvariantCulture);
        RemoteDirectory = settings.RemoteDirectory ?? string.Empty;
        LocalDirectory = settings.LocalDirectory ?? string.Empty;
    }

    /// <inheritdoc />
    public FrameworkElement View => _view ??= new FtpSettingsView { DataContext = this };

    /// <summary>Gets whether the host is FTPS (the TLS-mode group is only relevant then).</summary>
    public bool IsFtps { get; }

    /// <summary>Gets the TLS modes offered (FTPS only).</summary>
    public IReadOnlyList<Choice<FtpsMode>> TlsModes { get; }

    /// <summary>Gets the data-connection modes.</summary>
    public IReadOnlyList<Choice<FtpDataMode>> DataModes { get; }

    [ObservableProperty]
    private Choice<FtpsMode> _selectedTlsMode = null!;

    [ObservableProperty]
    private Choice<FtpDataMode> _selectedDataMode = null!;

    [ObservableProperty]
    private string _timeoutText = string.Empty;

    [ObservableProperty]
    private string _parallelText = string.Empty;

    [ObservableProperty]
    private string _remoteDirectory = string.Empty;

    [ObservableProperty]
    private string _localDirectory = string.Empty;

    /// <inheritdoc />
    public IReadOnlyList<string> Validate()
    {
        var (settings, errors) = Build();

        var collectedErrors = new List<string>(errors);
        collectedErrors.AddRange(settings.Validate());

        return collectedErrors;
    }

    /// <inheritdoc />
    public string Serialize() => Build().Settings.Serialize();

    private (FtpSettings Settings, List<string> Errors) Build()
    {
        var errors = new List<string>();

        // Blank directories are stored as null and others are trimmed. TlsMode is written even for
        // plain FTP.
        var settings = new FtpSettings
        {
            Protocol = _original.Protocol,
            TlsMode = SelectedTlsMode.Value,
            DataMode = SelectedDataMode.Value,
            ConnectTimeoutSeconds = Parse(TimeoutText, "délai de connexion", _original.ConnectTimeoutSeconds, errors),
            MaxParallelTransfers = Parse(ParallelText, "transferts simultanés", _original.MaxParallelTransfers, errors),
            RemoteDirectory = string.IsNullOrWhiteSpace(RemoteDirectory) ? null : RemoteDirectory.Trim(),
            LocalDirectory = string.IsNullOrWhiteSpace(LocalDirectory) ? null : LocalDirectory.Trim(),
        };

        return (settings, errors);
    }

    /// <summary>
    /// NumberStyles.None accepts digits only: "30" gives 30, but " 30", "-5", "1,000" and values
    /// above int.MaxValue fail and return the fallback. Zero passes, since no range is checked
    /// here.
    /// </summary>
    private static int Parse(string text, string field, int fallback, List<string> errors)
    {
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return value;
        }

        errors.Add($"Valeur numérique invalide pour : {field}.");
        return fallback;
    }
}
