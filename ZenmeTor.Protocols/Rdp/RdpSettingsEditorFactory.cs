using ZenmeTor.Core.Models;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// Fabrique l'éditeur de paramètres pour le protocole RDP : délègue la
/// désérialisation à <see cref="RdpSettings"/>, puis construit l'éditeur.
/// </summary>
public sealed class RdpSettingsEditorFactory : IProtocolSettingsEditorFactory
{
    public ProtocolType Protocol => ProtocolType.Rdp;

    /// <summary>
    /// Deserialization is delegated entirely to RdpSettings.Deserialize, so empty or malformed JSON
    /// follows that method's rules.
    /// </summary>
    public IProtocolSettingsEditor Create(string? settingsJson) =>
        new RdpSettingsEditor(RdpSettings.Deserialize(settingsJson));
}
