using System.Text.Json;
using System.Text.Json.Serialization;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;

namespace ZenmeTor.Protocols.Vnc;

/// <summary>Paramètres propres à une connexion VNC, stockés en JSON avec la connexion.</summary>
public sealed class VncSettings : IProtocolSettings
{
    [JsonIgnore]
    public ProtocolType Protocol => ProtocolType.Vnc;

    /// <summary>Partage le bureau avec les autres clients au lieu de les déconnecter.</summary>
    public bool Shared { get; set; } = true;

    /// <summary>Délai d'établissement de la connexion TCP, en secondes.</summary>
    public int ConnectTimeoutSeconds { get; set; } = 15;

    /// <inheritdoc />
    public IReadOnlyList<string> Validate() =>
        ConnectTimeoutSeconds > 0 ? [] : ["Le délai de connexion doit être supérieur à zéro."];

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>Lit des paramètres stockés ; <c>null</c> ou vide donne les valeurs par défaut.</summary>
    public static VncSettings Deserialize(string? json) =>
        string.IsNullOrWhiteSpace(json) ? new VncSettings() : JsonSerializer.Deserialize<VncSettings>(json) ?? new VncSettings();
}
