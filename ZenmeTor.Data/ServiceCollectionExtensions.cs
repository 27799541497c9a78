using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Data.Repositories;

namespace ZenmeTor.Data;

/// <summary>
/// DI registration for ZenmeTor.Data.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the SQLite context factory on <paramref name="databasePath"/>, the repositories and
    /// the initializer, all singletons: each repository call opens its own short-lived context.
    /// </summary>
    public static IServiceCollection AddZenmeTorData(this IServiceCollection services, string databasePath)
    {
        var connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        services.AddDbContextFactory<ZenmeTorDbContext>(options => options.UseSqlite(connectionString));
        services.AddSingleton<IConnectionRepository, ConnectionRepository>();
        services.AddSingleton<IConnectionHistoryRepository, ConnectionHistoryRepository>();
        services.AddSingleton<IApplicationSettingsRepository, ApplicationSettingsRepository>();
        services.AddSingleton<IKnownHostsRepository, KnownHostsRepository>();
        services.AddSingleton<IVaultRepository, VaultRepository>();
        services.AddSingleton<DatabaseInitializer>();
        return services;
    }
}
