using System.Text.Json;
using System.Text.Json.Serialization;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;

namespace ZenmeTor.Protocols.Vnc;

/// <summary>Paramètres propres à une connexion VNC, stockés en JSON avec la connexion ; il n'y en a aucun.</summary>
public sealed class VncSettings : IProtocolSettings
{
    [JsonIgnore]
    public ProtocolType Protocol => ProtocolType.Vnc;

    /// <inheritdoc />
    public IReadOnlyList<string> Validate() => [];

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>Lit des paramètres stockés ; <c>null</c> ou vide donne les valeurs par défaut.</summary>
    public static VncSettings Deserialize(string? json) =>
        string.IsNullOrWhiteSpace(json) ? new VncSettings() : JsonSerializer.Deserialize<VncSettings>(json) ?? new VncSettings();
}
