using ZenmeTor.Core.Models;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Vnc;

/// <summary>Fabrique l'éditeur des paramètres VNC.</summary>
public sealed class VncSettingsEditorFactory : IProtocolSettingsEditorFactory
{
    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Vnc;

    /// <inheritdoc />
    public IProtocolSettingsEditor Create(string? settingsJson) =>
        new VncSettingsEditor();
}
