/*
 * Registers the security services as singletons, and wires one VaultService to serve both the
 * vault and credential-provider interfaces.
 */
using Microsoft.Extensions.DependencyInjection;
using ZenmeTor.Core.Security;
using ZenmeTor.Security.Cryptography;
using ZenmeTor.Security.Vault;

namespace ZenmeTor.Security;

/// <summary>
/// DI registration for ZenmeTor.Security.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddZenmeTorSecurity(this IServiceCollection services)
    {
        services.AddSingleton<IKeyProtector, DpapiKeyProtector>();
        // The options are registered as one prebuilt instance, so every consumer sees the same
        // default values.
        services.AddSingleton(new VaultOptions());
        services.AddSingleton<VaultService>();
        // Resolving through the concrete registration makes both interfaces share one VaultService
        // instance and its state.
        services.AddSingleton<IVaultService>(sp => sp.GetRequiredService<VaultService>());
        services.AddSingleton<ICredentialProvider>(sp => sp.GetRequiredService<VaultService>());
        return services;
    }
}
