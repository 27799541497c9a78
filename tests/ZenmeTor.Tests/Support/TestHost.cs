using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using ZenmeTor.Core;
using ZenmeTor.Core.Security;
using ZenmeTor.Data;
using ZenmeTor.Security;

namespace ZenmeTor.Tests.Support;

/// <summary>
/// Services composed as App.ConfigureServices does (Core, Data on a SQLite file in a temporary
/// folder, Security), started as App.OnStartup starts them: DatabaseInitializer, then the vault's
/// InitializeAsync. <c>configure</c> runs after the registrations, so it can add services or replace
/// one (e.g. the TimeProvider). Started on an existing folder, the host leaves it in place;
/// otherwise the folder is deleted on dispose.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private readonly bool _ownsDirectory;

    private TestHost(string directory, bool ownsDirectory, ServiceProvider services)
    {
        Directory = directory;
        _ownsDirectory = ownsDirectory;
        Services = services;
    }

    public string Directory { get; }

    public ServiceProvider Services { get; }

    public static async Task<TestHost> StartAsync(string? directory = null, Action<IServiceCollection>? configure = null)
    {
        var owns = directory is null;
        directory ??= Path.Combine(Path.GetTempPath(), $"zenmetor-tests-{Guid.NewGuid():N}");
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddZenmeTorCore();
        services.AddZenmeTorData(Path.Combine(directory, "zenmetor.db"));
        services.AddZenmeTorSecurity();
        configure?.Invoke(services);
        var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        System.IO.Directory.CreateDirectory(directory);
        var host = new TestHost(directory, owns, provider);
        try
        {
            await host.Get<DatabaseInitializer>().InitializeAsync();
            await host.Get<IVaultService>().InitializeAsync();
            return host;
        }
        catch
        {
            await host.DisposeAsync();
            throw;
        }
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        if (_ownsDirectory)
        {
            System.IO.Directory.Delete(Directory, recursive: true);
        }
    }
}
