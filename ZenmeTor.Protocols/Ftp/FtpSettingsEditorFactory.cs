using ZenmeTor.Core.Models;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Ftp;

/// <summary>Creates <see cref="FtpSettingsEditor"/> instances. One class serves both FTP and FTPS.</summary>
public sealed class FtpSettingsEditorFactory : IProtocolSettingsEditorFactory
{
    public FtpSettingsEditorFactory(ProtocolType protocol) => Protocol = protocol;

    /// <inheritdoc />
    public ProtocolType Protocol { get; }

    /// <inheritdoc />
    public IProtocolSettingsEditor Create(string? settingsJson)
    {
        // The factory's protocol, not the JSON, decides FTP versus FTPS, so one class serves both
        // registrations.
        return new FtpSettingsEditor(FtpSettings.Deserialize(settingsJson, Protocol));
    }
}
