using ZenmeTor.Core.Models;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Ssh;

/// <summary>Fabrique l'éditeur des paramètres SSH.</summary>
public sealed class SshSettingsEditorFactory : IProtocolSettingsEditorFactory
{
    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Ssh;

    /// <inheritdoc />
    public IProtocolSettingsEditor Create(string? settingsJson) =>
        new SshSettingsEditor(SshSettings.Deserialize(settingsJson));
}
