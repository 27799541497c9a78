/*
 * Tests how AppPaths.CreateDefault picks its data directory from three environment variables,
 * renames a legacy database file, and carries out or reports a move requested in an earlier run.
 * The constructor and Dispose clear the variables around every test, and each test works under its
 * own temporary root. Each new CreateDefault call stands for a fresh application start.
 */
using ZenmeTor.Infrastructure;
using ZenmeTor.Infrastructure.Logging;

namespace ZenmeTor.Tests.Infrastructure;

/// <summary>Les variables d'environnement sont propres au processus : ces tests restent dans une seule classe.</summary>
public sealed class AppPathsTests : IDisposable
{
    /// <summary>
    /// These are the variables CreateDefault reads in these tests, and they are cleared before and
    /// after each test.
    /// </summary>
    private static readonly string[] Variables =
        [AppPaths.DataDirectoryEnvironmentVariable, AppPaths.LegacyDataDirectoryEnvironmentVariable, AppPaths.HomeEnvironmentVariable];

    /// <summary>
    /// xUnit creates one instance per test, so every test gets its own root, which Dispose deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zenmetor-paths-").FullName;

    public AppPathsTests() => ClearVariables();

    public void Dispose()
    {
        ClearVariables();
        Directory.Delete(_root, recursive: true);
    }

    private static void ClearVariables()
    {
        foreach (var variable in Variables)
        {
            // Setting a variable to null removes it from the process.
            Environment.SetEnvironmentVariable(variable, null);
        }
    }

    private string Dir(string name) => Path.Combine(_root, name);

    /// <summary>
    /// With the other variables cleared, this makes the home folder both the data folder and the
    /// bootstrap folder.
    /// </summary>
    private AppPaths StartWithHome()
    {
        Environment.SetEnvironmentVariable(AppPaths.HomeEnvironmentVariable, Dir("home"));
        return AppPaths.CreateDefault();
    }

    [Fact]
    public void CreateDefault_FollowsVariables_AndRenamesLegacyDatabase()
    {
        Directory.CreateDirectory(Dir("ancien"));
        File.WriteAllText(Path.Combine(Dir("ancien"), AppPaths.LegacyDatabaseFileName), "base");
        // The legacy variable wins over home; the result cannot relocate, and the legacy file is
        // renamed to DatabaseFileName with its content intact.
        Environment.SetEnvironmentVariable(AppPaths.LegacyDataDirectoryEnvironmentVariable, Dir("ancien"));
        Environment.SetEnvironmentVariable(AppPaths.HomeEnvironmentVariable, Dir("home"));

        var legacy = AppPaths.CreateDefault();
        Assert.Equal(Dir("ancien"), legacy.DataDirectory);
        Assert.False(legacy.CanRelocate);
        Assert.Equal(Path.Combine(Dir("ancien"), AppPaths.DatabaseFileName), legacy.DatabasePath);
        Assert.Equal("base", File.ReadAllText(legacy.DatabasePath));

        // The data-directory variable takes precedence even while the legacy variable is still
        // set.
        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryEnvironmentVariable, Dir("imposé"));
        Assert.Equal(Dir("imposé"), AppPaths.CreateDefault().DataDirectory);

        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryEnvironmentVariable, null);
        Environment.SetEnvironmentVariable(AppPaths.LegacyDataDirectoryEnvironmentVariable, null);
        var home = AppPaths.CreateDefault();
        Assert.Equal(Dir("home"), home.DataDirectory);
        Assert.Equal(Dir("home"), home.BootstrapDirectory);
    }

    [Fact]
    public void RequestMove_IsCarriedOutAtNextStart_OrReportedAsFailed()
    {
        var paths = StartWithHome();
        // EnsureCreated also creates the logs and backups subfolders.
        paths.EnsureCreated();
        Assert.True(Directory.Exists(paths.LogsDirectory) && Directory.Exists(paths.BackupsDirectory));
        File.WriteAllText(paths.DatabasePath, "données");

        // RequestMove only records the target; the move happens during the next CreateDefault.
        paths.RequestMove(Dir("cible"));
        Assert.Equal(Dir("cible"), paths.PendingMoveTarget);
        var moved = AppPaths.CreateDefault();
        Assert.True(moved.MoveSucceeded);
        Assert.Equal(Dir("cible"), moved.DataDirectory);
        Assert.Equal("données", File.ReadAllText(moved.DatabasePath));
        // After the move, the database no longer exists in the old folder.
        Assert.False(File.Exists(Path.Combine(Dir("home"), AppPaths.DatabaseFileName)));
        // location.json, resté dans le dossier d'amorçage, désigne le nouveau dossier aux démarrages suivants.
        Assert.Equal(Dir("cible"), AppPaths.CreateDefault().DataDirectory);

        // Un fichier apparu à destination entre la demande et le démarrage fait échouer la copie.
        moved.RequestMove(Dir("occupé"));
        Directory.CreateDirectory(Dir("occupé"));
        File.WriteAllText(Path.Combine(Dir("occupé"), AppPaths.DatabaseFileName), "autre");
        // Because the target already holds a database, the move is reported as failed; the data
        // stays where it was, and neither file changes.
        var failed = AppPaths.CreateDefault();
        Assert.True(failed.MoveFailed);
        Assert.Equal(Dir("cible"), failed.DataDirectory);
        Assert.Equal("données", File.ReadAllText(failed.DatabasePath));
        Assert.Equal("autre", File.ReadAllText(Path.Combine(Dir("occupé"), AppPaths.DatabaseFileName)));
        // The failure is reported on one start only; the start after it no longer shows it.
        Assert.False(AppPaths.CreateDefault().MoveFailed);
    }

    [Fact]
    public void UseDataDirectory_AndCancelMove()
    {
        // UseDataDirectory switches folders at once and is remembered by later starts.
        var chosen = StartWithHome().UseDataDirectory(Dir("autre"));
        Assert.Equal(Dir("autre"), chosen.DataDirectory);
        Assert.Equal(Dir("autre"), AppPaths.CreateDefault().DataDirectory);

        chosen.RequestMove(Dir("cible"));
        // Cancelling clears the pending target, so the next start reports neither success nor
        // failure.
        chosen.CancelMove();
        Assert.Null(chosen.PendingMoveTarget);
        var next = AppPaths.CreateDefault();
        Assert.False(next.MoveSucceeded || next.MoveFailed);
        Assert.Equal(Dir("autre"), next.DataDirectory);
    }

    [Fact]
    public void CreateLogger_WritesIntoLogsFolder()
    {
        // This constructor takes the data folder directly, so no environment variable is involved.
        var paths = new AppPaths(Dir("données"));
        paths.EnsureCreated();
        var logger = LoggingConfiguration.CreateLogger(paths);
        logger.Information("Démarrage {Version}", 7);
        ((IDisposable)logger).Dispose();

        // The cast and Dispose above close the logger before its file is read; exactly one file
        // with the log prefix must exist.
        var file = Assert.Single(Directory.GetFiles(paths.LogsDirectory, LoggingConfiguration.LogFilePrefix + "*.log"));
        Assert.Contains("Démarrage 7", File.ReadAllText(file));
    }
}
