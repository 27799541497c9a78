using ZenmeTor.Core.Models;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Sftp;

/// <summary>Fabrique l'éditeur des paramètres SFTP.</summary>
public sealed class SftpSettingsEditorFactory : IProtocolSettingsEditorFactory
{
    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Sftp;

    /// <inheritdoc />
    public IProtocolSettingsEditor Create(string? settingsJson) =>
        new SftpSettingsEditor(SftpSettings.Deserialize(settingsJson));
}
