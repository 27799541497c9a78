/*
 * Turns a stored RdpSettings into bindable state for an edit form and builds a new RdpSettings
 * from that state when asked. The constructor fills fixed lists that pair each value with a French
 * label, selects the entries that match the incoming settings, and copies the text and switch
 * values. Validate and Serialize each call Build on their own, so each one reflects the form as it
 * is at that moment. The original settings are kept so that Build can reuse the stored width and
 * height when they are not read from the form.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeTor.Protocols.Presentation;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// WPF definition/edit form for <see cref="RdpSettings"/>.
/// <para>
/// Construction + validation + serialization. <see cref="Build"/> is the single
/// materialization point; parse errors are reported as strings that `Validate`
/// merges with the settings' own validation.
/// </para>
/// <para>
/// <see cref="Domain"/> defaults to empty; empty → no domain is stored.
/// <see cref="HasGateway"/> drives the gateway host/credential-share controls and the
/// host is only kept while a gateway is selected. <see cref="IsFixedResolution"/> drives
/// the fixed resolution controls; width and height are only read in that mode.
/// </para>
/// </summary>
public sealed partial class RdpSettingsEditor : ObservableObject, IProtocolSettingsEditor
{
    /// <summary>
    /// Build falls back to this object's Width and Height whenever the resolution is not Fixed or a
    /// numeral fails to parse, so it must stay the instance the editor was opened with.
    /// </summary>
    private readonly RdpSettings _original;

    public RdpSettingsEditor(RdpSettings settings)
    {
        // Rejecting null here matters because every selection and field below reads from settings
        // without further checks.
        ArgumentNullException.ThrowIfNull(settings);
        _original = settings;

        // Lists with both the machine value and a French label.
        LaunchModes = new[]
        {
            new Choice<RdpLaunchMode>(RdpLaunchMode.Embedded, "Dans un onglet (intégré)"),
            new Choice<RdpLaunchMode>(RdpLaunchMode.External, "Fenêtre mstsc (compatibilité, multi-écrans)"),
        };

        ResolutionModes = new[]
        {
            new Choice<RdpResolutionMode>(RdpResolutionMode.ViewportAdaptive, "Adapter à l'onglet (automatique)"),
            new Choice<RdpResolutionMode>(RdpResolutionMode.Fixed, "Résolution fixe"),
            new Choice<RdpResolutionMode>(RdpResolutionMode.FullScreen, "Plein écran"),
        };

        ColorDepths = new[]
        {
            new Choice<int>(32, "32 bits"),
            new Choice<int>(24, "24 bits"),
            new Choice<int>(16, "16 bits"),
            new Choice<int>(15, "15 bits"),
        };

        AudioModes = new[]
        {
            new Choice<RdpAudioMode>(RdpAudioMode.PlayOnThisComputer, "Lire sur cet ordinateur"),
            new Choice<RdpAudioMode>(RdpAudioMode.PlayOnRemoteComputer, "Lire sur l'ordinateur distant"),
            new Choice<RdpAudioMode>(RdpAudioMode.DoNotPlay, "Ne pas lire"),
        };

        ConnectionTypes = new[]
        {
            new Choice<RdpConnectionType>(RdpConnectionType.AutoDetect, "Détection automatique"),
            new Choice<RdpConnectionType>(RdpConnectionType.Lan, "Réseau local (10 Mb/s ou plus)"),
            new Choice<RdpConnectionType>(RdpConnectionType.BroadbandHigh, "Haut débit"),
            new Choice<RdpConnectionType>(RdpConnectionType.BroadbandLow, "Bas débit"),
            new Choice<RdpConnectionType>(RdpConnectionType.Modem, "Très bas débit"),
        };

        KeyboardModes = new[]
        {
            new Choice<RdpKeyboardMode>(RdpKeyboardMode.FullScreenOnly, "Distant en plein écran uniquement"),
            new Choice<RdpKeyboardMode>(RdpKeyboardMode.Remote, "Toujours sur l'ordinateur distant"),
            new Choice<RdpKeyboardMode>(RdpKeyboardMode.Local, "Toujours sur cet ordinateur"),
        };

        ServerAuthentications = new[]
        {
            new Choice<RdpServerAuthentication>(RdpServerAuthentication.Warn, "Avertir si l'identité du serveur n'est pas vérifiée"),
            new Choice<RdpServerAuthentication>(RdpServerAuthentication.Required, "Refuser la connexion si l'identité n'est pas vérifiée"),
        };

        GatewayModes = new[]
        {
            new Choice<RdpGatewayMode>(RdpGatewayMode.None, "Aucune passerelle"),
            new Choice<RdpGatewayMode>(RdpGatewayMode.Always, "Toujours utiliser la passerelle"),
            new Choice<RdpGatewayMode>(RdpGatewayMode.Detect, "Utiliser si l'accès direct échoue"),
        };

        // Select the current values.
        SelectedLaunchMode = LaunchModes.First(c => c.Value == settings.LaunchMode);
        // First throws InvalidOperationException when no list entry matches, so the launch,
        // resolution, audio, keyboard and gateway values of the incoming settings must be among
        // the listed choices.
        SelectedResolutionMode = ResolutionModes.First(c => c.Value == settings.ResolutionMode);
        // Unlike the First lookups, an unknown value falls back to the first entry instead of
        // throwing; for example a stored depth of 8 selects "32 bits", and Build will then write
        // 32. Connection type and server authentication fall back the same way.
        SelectedColorDepth = ColorDepths.FirstOrDefault(c => c.Value == settings.ColorDepth) ?? ColorDepths[0];
        SelectedAudioMode = AudioModes.First(c => c.Value == settings.AudioMode);
        SelectedConnectionType = ConnectionTypes.FirstOrDefault(c => c.Value == settings.ConnectionType) ?? ConnectionTypes[0];
        SelectedKeyboardMode = KeyboardModes.First(c => c.Value == settings.KeyboardMode);
        SelectedServerAuthentication = ServerAuthentications.FirstOrDefault(c => c.Value == settings.ServerAuthentication) ?? ServerAuthentications[0];
        SelectedGatewayMode = GatewayModes.First(c => c.Value == settings.GatewayMode);

        // A null domain is shown as an empty box, and Build turns a blank box back into null, so
        // an absent domain round-trips unchanged.
        Domain = settings.Domain ?? string.Empty;
        // Invariant formatting writes plain digits such as "1920", which ParseInt (digits only,
        // invariant culture) reads back without error.
        WidthText = settings.Width.ToString(CultureInfo.InvariantCulture);
        HeightText = settings.Height.ToString(CultureInfo.InvariantCulture);
        SmartSizing = settings.SmartSizing;
        // The stored value is shown even in embedded mode, but Build keeps it only when the launch
        // mode is External.
        UseAllMonitors = settings.UseAllMonitors;
        RedirectClipboard = settings.RedirectClipboard;
        RedirectDrives = settings.RedirectDrives;
        RedirectPrinters = settings.RedirectPrinters;
        RedirectSmartCards = settings.RedirectSmartCards;
        RedirectMicrophone = settings.RedirectMicrophone;
        NetworkLevelAuthentication = settings.NetworkLevelAuthentication;
        AdminSession = settings.AdminSession;
        AutoReconnect = settings.AutoReconnect;
        // The host text stays in the form while no gateway is selected, so switching the gateway
        // back on restores it, but Build stores it only while HasGateway is true.
        GatewayHost = settings.GatewayHost ?? string.Empty;
        GatewayUseSessionCredentials = settings.GatewayUseSessionCredentials;
    }

    private FrameworkElement? _view;

    /// <summary>
    /// The view is created on first access and then reused, with this editor as its DataContext so
    /// that its bindings target the properties below.
    /// </summary>
    public FrameworkElement View => _view ??= new RdpSettingsView { DataContext = this };

    // ------- lists -------

    public IReadOnlyList<Choice<RdpLaunchMode>> LaunchModes { get; }

    public IReadOnlyList<Choice<RdpResolutionMode>> ResolutionModes { get; }

    public IReadOnlyList<Choice<int>> ColorDepths { get; }

    public IReadOnlyList<Choice<RdpAudioMode>> AudioModes { get; }

    public IReadOnlyList<Choice<RdpConnectionType>> ConnectionTypes { get; }

    public IReadOnlyList<Choice<RdpKeyboardMode>> KeyboardModes { get; }

    public IReadOnlyList<Choice<RdpServerAuthentication>> ServerAuthentications { get; }

    public IReadOnlyList<Choice<RdpGatewayMode>> GatewayModes { get; }

    // ------- selected values -------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExternal))]
    public partial Choice<RdpLaunchMode> SelectedLaunchMode { get; set; }

    /// <summary>
    /// The NotifyPropertyChangedFor attribute on SelectedLaunchMode raises change notifications for
    /// this property, since it has no setter of its own.
    /// </summary>
    public bool IsExternal => SelectedLaunchMode.Value == RdpLaunchMode.External;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFixedResolution))]
    public partial Choice<RdpResolutionMode> SelectedResolutionMode { get; set; }

    /// <summary>
    /// This property is refreshed through SelectedResolutionMode's notification, and it matches the
    /// isFixed test that Build uses to decide whether width and height are parsed.
    /// </summary>
    public bool IsFixedResolution => SelectedResolutionMode.Value == RdpResolutionMode.Fixed;

    [ObservableProperty]
    public partial Choice<int> SelectedColorDepth { get; set; }

    [ObservableProperty]
    public partial Choice<RdpAudioMode> SelectedAudioMode { get; set; }

    [ObservableProperty]
    public partial Choice<RdpConnectionType> SelectedConnectionType { get; set; }

    [ObservableProperty]
    public partial Choice<RdpKeyboardMode> SelectedKeyboardMode { get; set; }

    [ObservableProperty]
    public partial Choice<RdpServerAuthentication> SelectedServerAuthentication { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGateway))]
    public partial Choice<RdpGatewayMode> SelectedGatewayMode { get; set; }

    /// <summary>
    /// This property is refreshed through SelectedGatewayMode's notification; both Always and
    /// Detect count as having a gateway.
    /// </summary>
    public bool HasGateway => SelectedGatewayMode.Value != RdpGatewayMode.None;

    // ------- text fields and switches -------

    [ObservableProperty]
    public partial string Domain { get; set; }

    /// <summary>
    /// Width and height are held as text so that invalid input stays in the box and appears as a
    /// parse error from Validate instead of being refused by the binding.
    /// </summary>
    [ObservableProperty]
    public partial string WidthText { get; set; }

    [ObservableProperty]
    public partial string HeightText { get; set; }

    [ObservableProperty]
    public partial bool SmartSizing { get; set; }

    [ObservableProperty]
    public partial bool UseAllMonitors { get; set; }

    [ObservableProperty]
    public partial bool RedirectClipboard { get; set; }

    [ObservableProperty]
    public partial bool RedirectDrives { get; set; }

    [ObservableProperty]
    public partial bool RedirectPrinters { get; set; }

    [ObservableProperty]
    public partial bool RedirectSmartCards { get; set; }

    [ObservableProperty]
    public partial bool RedirectMicrophone { get; set; }

    [ObservableProperty]
    public partial bool NetworkLevelAuthentication { get; set; }

    [ObservableProperty]
    public partial bool AdminSession { get; set; }

    [ObservableProperty]
    public partial bool AutoReconnect { get; set; }

    [ObservableProperty]
    public partial string GatewayHost { get; set; }

    [ObservableProperty]
    public partial bool GatewayUseSessionCredentials { get; set; }

    // ------- validation + serialization -------

    /// <summary>
    /// Returns the errors blocking save (empty = may save): parse errors followed by
    /// the messages from <see cref="RdpSettings.Validate"/>.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Parse errors come first, followed by the settings' own messages, because the settings'
        // checks run on a value whose bad numerals have already been replaced by the original
        // width or height.
        var (settings, errors) = Build();
        var all = new List<string>(errors);
        all.AddRange(settings.Validate());
        return all;
    }

    /// <summary>
    /// <see cref="RdpSettings.Serialize"/> of the same materialization; only delegates
    /// to it (see <see cref="ValidationException"/> for invalid settings).
    /// </summary>
    public string Serialize()
    {
        // The parse errors are discarded here, so a bad width or height is serialized as the
        // original value; only Validate reports them.
        var (settings, _) = Build();
        return settings.Serialize();
    }

    /// <summary>
    /// Assembles the current settings + parse errors. Height/Width are read from the
    /// text fields only when <c>ResolutionMode == Fixed</c>, otherwise the original
    /// values are kept; domain only if non-empty. An invalid numeral is a parse error
    /// (not a silent default), so save stays gated.
    /// </summary>
    private (RdpSettings Settings, List<string> Errors) Build()
    {
        var errors = new List<string>();
        var isFixed = SelectedResolutionMode.Value == RdpResolutionMode.Fixed;

        // Worked values: in Fixed mode, WidthText "1920" gives Width 1920; "-5" or "1 920" adds an
        // error and keeps _original.Width. In any other mode the text is never parsed, nothing is
        // added to errors, and the original size is kept. UseAllMonitors is forced false unless
        // the launch mode is External. GatewayHost is trimmed, and it becomes null when no gateway
        // is selected or the box is blank.
        var settings = new RdpSettings
        {
            LaunchMode = SelectedLaunchMode.Value,
            Domain = string.IsNullOrWhiteSpace(Domain) ? null : Domain.Trim(),
            ResolutionMode = SelectedResolutionMode.Value,
            Width = isFixed ? ParseInt(WidthText, "largeur", errors) ?? _original.Width : _original.Width,
            Height = isFixed ? ParseInt(HeightText, "hauteur", errors) ?? _original.Height : _original.Height,
            SmartSizing = SmartSizing,
            ColorDepth = SelectedColorDepth.Value,
            UseAllMonitors = IsExternal && UseAllMonitors,
            RedirectClipboard = RedirectClipboard,
            RedirectDrives = RedirectDrives,
            RedirectPrinters = RedirectPrinters,
            RedirectSmartCards = RedirectSmartCards,
            AudioMode = SelectedAudioMode.Value,
            RedirectMicrophone = RedirectMicrophone,
            ConnectionType = SelectedConnectionType.Value,
            KeyboardMode = SelectedKeyboardMode.Value,
            NetworkLevelAuthentication = NetworkLevelAuthentication,
            ServerAuthentication = SelectedServerAuthentication.Value,
            AdminSession = AdminSession,
            AutoReconnect = AutoReconnect,
            GatewayMode = SelectedGatewayMode.Value,
            GatewayHost = HasGateway && !string.IsNullOrWhiteSpace(GatewayHost) ? GatewayHost.Trim() : null,
            GatewayUseSessionCredentials = GatewayUseSessionCredentials,
        };

        // A non-empty error list does not stop the settings from being returned, so callers always
        // get a complete object.
        return (settings, errors);
    }

    private static int? ParseInt(string? text, string field, List<string> errors)
    {
        // NumberStyles.None accepts digits only: "1920" parses, but "+1920", " 1920", "1,920", an
        // empty or null text, and any value above int.MaxValue all fail.
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return value;
        }

        // Each failing field adds one message, so a bad width and a bad height yield two entries,
        // and the caller substitutes the original value.
        errors.Add($"Valeur numérique invalide pour : {field}.");
        return null;
    }
}
