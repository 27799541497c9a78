using Microsoft.Extensions.DependencyInjection;

using ZenmeTor.Core.Protocols;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Core;

/// <summary>Point d'entrée d'enregistrement DI du noyau partagé, utilisable par chaque project host.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Enregistre les services de protocole, sessions et sécurité partagés.</summary>
    public static IServiceCollection AddZenmeTorCore(this IServiceCollection services)
    {
        // Registered so SessionManager gets the system clock from the container. A different
        // TimeProvider can be registered instead to control history timestamps.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IConnectionFactory, ConnectionFactory>();
        services.AddSingleton<ISessionManager, SessionManager>();
        services.AddSingleton<HostKeyVerifier>();
        return services;
    }
}
