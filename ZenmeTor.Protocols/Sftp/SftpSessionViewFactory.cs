/*
 * Builds the file-browser view for an SFTP session. The session is checked to be an SftpSession,
 * wrapped in a FileTransferViewModel whose parallel-transfer limit and starting local directory
 * come from the session's settings, and shown through a FileTransferView bound to that model.
 */
using System.Windows;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.FileTransfer;
using ZenmeTor.Protocols.Views;
using Microsoft.Extensions.Logging;

namespace ZenmeTor.Protocols.Sftp;

/// <summary>Fabrique la vue du navigateur de fichiers SFTP/FTP.</summary>
public sealed class SftpSessionViewFactory : ISessionViewFactory
{
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>Crée la fabrique.</summary>
    public SftpSessionViewFactory(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    /// <inheritdoc />
    public ProtocolType Protocol => ProtocolType.Sftp;

    /// <inheritdoc />
    public FrameworkElement CreateView(IConnectionSession session)
    {
        if (session is not SftpSession sftp)
        {
            throw new ArgumentException("Session SFTP attendue.", nameof(session));
        }

        // The same session object fills both of the view model's first two parameters.
        var viewModel = new FileTransferViewModel(sftp, sftp,
            sftp.Settings.MaxParallelTransfers, sftp.Settings.LocalDirectory,
            _loggerFactory.CreateLogger<FileTransferViewModel>());
        return new FileTransferView(viewModel);
    }
}
