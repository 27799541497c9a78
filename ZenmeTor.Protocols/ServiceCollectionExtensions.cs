/*
 * Registers the protocol layer in the dependency-injection container as singletons: one shared
 * credential resolver, then a connection provider, a session view factory and a settings editor
 * factory for each protocol. All providers share one interface, and so do the view factories and
 * the editor factories, so a consumer resolving an enumerable of one of them gets one entry per
 * protocol.
 */
using Microsoft.Extensions.DependencyInjection;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;
using ZenmeTor.Protocols.Ftp;
using ZenmeTor.Protocols.Rdp;
using ZenmeTor.Protocols.Sftp;
using ZenmeTor.Protocols.Ssh;
using ZenmeTor.Protocols.Vnc;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols;

/// <summary>
/// Enregistre les providers et les fabriques de vues des protocoles.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddZenmeTorProtocols(this IServiceCollection services)
    {
        // Registered under its own class, so every provider that asks for it, including the FTP
        // lambdas below, resolves this one shared instance.
        services.AddSingleton<StoredCredentialResolver>();

        services.AddSingleton<IConnectionProvider, SshConnectionProvider>();
        services.AddSingleton<ISessionViewFactory, SshSessionViewFactory>();
        services.AddSingleton<IProtocolSettingsEditorFactory, SshSettingsEditorFactory>();

        services.AddSingleton<IConnectionProvider, SftpConnectionProvider>();
        services.AddSingleton<ISessionViewFactory, SftpSessionViewFactory>();
        services.AddSingleton<IProtocolSettingsEditorFactory, SftpSettingsEditorFactory>();

        services.AddSingleton<IConnectionProvider, VncConnectionProvider>();
        services.AddSingleton<ISessionViewFactory, VncSessionViewFactory>();
        services.AddSingleton<IProtocolSettingsEditorFactory, VncSettingsEditorFactory>();

        services.AddSingleton<IConnectionProvider, RdpConnectionProvider>();
        services.AddSingleton<ISessionViewFactory, RdpSessionViewFactory>();
        services.AddSingleton<IProtocolSettingsEditorFactory, RdpSettingsEditorFactory>();

        // FTP and FTPS share implementation classes whose constructors take the protocol, which
        // the container cannot supply, so they are built by hand. The foreach variable is fresh on
        // each iteration, so each lambda captures its own protocol value.
        foreach (var protocol in new[] { ProtocolType.Ftp, ProtocolType.Ftps })
        {
            services.AddSingleton<IConnectionProvider>(sp => new FtpConnectionProvider(
                protocol,
                sp.GetRequiredService<ZenmeTor.Core.Security.IConnectionPrompts>(),
                sp.GetRequiredService<ZenmeTor.Core.Security.HostKeyVerifier>(),
                sp.GetRequiredService<StoredCredentialResolver>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));
            services.AddSingleton<ISessionViewFactory>(sp => new FtpSessionViewFactory(
                protocol,
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));
            // Unlike the two factories above, this one is constructed immediately at registration,
            // and that same instance is returned on every resolution.
            services.AddSingleton<IProtocolSettingsEditorFactory>(new FtpSettingsEditorFactory(protocol));
        }

        return services;
    }
}
