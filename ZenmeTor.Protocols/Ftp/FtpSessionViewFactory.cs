using System.Windows;
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.FileTransfer;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Ftp;

/// <summary>
/// Fabrique de vue d'une session FTP ou FTPS : vue à deux explorateurs et
/// coordinateur de transferts aux paramètres de la session.
/// </summary>
public sealed class FtpSessionViewFactory : ISessionViewFactory
{
    private ILoggerFactory _loggerFactory;

    public FtpSessionViewFactory(ProtocolType protocol, ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
        Protocol = protocol;
    }

    public ProtocolType Protocol { get; }

    /// <summary>
    /// Only FtpSession is accepted; the same session serves as both arguments of the view model,
    /// and the parallel transfer limit and local directory are read from its settings when the view
    /// is created.
    /// </summary>
    public FrameworkElement CreateView(IConnectionSession session)
    {
        if (session is not FtpSession ftp)
        {
            throw new ArgumentException("Session FTP attendue.", nameof(session));
        }

        return new FileTransferView(new FileTransferViewModel(
            ftp, ftp,
            ftp.Settings.MaxParallelTransfers,
            ftp.Settings.LocalDirectory,
            _loggerFactory.CreateLogger<FileTransferViewModel>()));
    }
}
