using System.Text.Json;
using System.Text.Json.Serialization;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>Paramètres propres à une connexion RDP, stockés en JSON avec la connexion.</summary>
public sealed class RdpSettings : IProtocolSettings
{
    /// <summary>Bornes de la résolution acceptées par le contrôle Bureau à distance.</summary>
    private const int MinSize = 200;
    private const int MaxSize = 8192;

    [JsonIgnore]
    public ProtocolType Protocol => ProtocolType.Rdp;

    public RdpLaunchMode LaunchMode { get; set; } = RdpLaunchMode.Embedded;

    /// <summary>Domaine de connexion, ou <c>null</c>.</summary>
    public string? Domain { get; set; }

    public RdpResolutionMode ResolutionMode { get; set; } = RdpResolutionMode.ViewportAdaptive;

    /// <summary>Largeur, lue en résolution fixe seulement.</summary>
    public int Width { get; set; } = 1920;

    /// <summary>Hauteur, lue en résolution fixe seulement.</summary>
    public int Height { get; set; } = 1080;

    public bool SmartSizing { get; set; }

    public int ColorDepth { get; set; } = 32;

    /// <summary>Tous les écrans ; client externe (mstsc) seulement.</summary>
    public bool UseAllMonitors { get; set; }

    public bool RedirectClipboard { get; set; } = true;

    public bool RedirectDrives { get; set; }

    public bool RedirectPrinters { get; set; }

    public bool RedirectSmartCards { get; set; }

    public RdpAudioMode AudioMode { get; set; } = RdpAudioMode.PlayOnThisComputer;

    public bool RedirectMicrophone { get; set; }

    public RdpConnectionType ConnectionType { get; set; } = RdpConnectionType.AutoDetect;

    public RdpKeyboardMode KeyboardMode { get; set; } = RdpKeyboardMode.FullScreenOnly;

    public bool NetworkLevelAuthentication { get; set; } = true;

    public RdpServerAuthentication ServerAuthentication { get; set; } = RdpServerAuthentication.Warn;

    public bool AdminSession { get; set; }

    public bool AutoReconnect { get; set; } = true;

    public RdpGatewayMode GatewayMode { get; set; } = RdpGatewayMode.None;

    /// <summary>Hôte de la passerelle, ou <c>null</c> sans passerelle.</summary>
    public string? GatewayHost { get; set; }

    /// <summary>Réutilise les identifiants de la passerelle pour l'ordinateur distant.</summary>
    public bool GatewayUseSessionCredentials { get; set; } = true;

    /// <inheritdoc />
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (ResolutionMode == RdpResolutionMode.Fixed &&
            (Width is < MinSize or > MaxSize || Height is < MinSize or > MaxSize))
        {
            errors.Add($"La résolution doit être comprise entre {MinSize} et {MaxSize} pixels.");
        }

        if (GatewayMode != RdpGatewayMode.None && string.IsNullOrWhiteSpace(GatewayHost))
        {
            errors.Add("Indiquez l'hôte de la passerelle.");
        }

        return errors;
    }

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>Lit des paramètres stockés ; <c>null</c> ou vide donne les valeurs par défaut.</summary>
    public static RdpSettings Deserialize(string? json) =>
        string.IsNullOrWhiteSpace(json) ? new RdpSettings() : JsonSerializer.Deserialize<RdpSettings>(json) ?? new RdpSettings();
}
