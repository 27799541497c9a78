/*
 * Starts and stops the desktop application. Startup applies the theme and French language and
 * merges the global styles, waits on any previous instance, then resolves the data paths, offering
 * relocation when the database is missing. It then creates the folders and the Serilog logger,
 * builds the dependency container, reports any data migration, and initializes the database and
 * then the vault before showing the main window. Shutdown disposes the container with a bounded
 * wait, flushes the log and may launch a new instance.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ZenmeTor.App.Services;
using ZenmeTor.App.Views;
using ZenmeTor.Core;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Data;
using ZenmeTor.Infrastructure;
using ZenmeTor.Infrastructure.Logging;
using ZenmeTor.Infrastructure.Transfer;
using ZenmeTor.Protocols;
using ZenmeTor.Protocols.Terminal;
using ZenmeTor.Security;
using Serilog;
using Serilog.Events;

namespace ZenmeTor.App;

public partial class App : Application
{
    /// <summary>
    /// Null until ConfigureServices succeeds; OnExit relies on that to skip disposal when startup
    /// failed earlier.
    /// </summary>
    private ServiceProvider? _services;
    private Microsoft.Extensions.Logging.ILogger? _logger;

    /// <summary>
    /// Because this override is async void, its two try/catch blocks are what turn startup failures
    /// into a message box and exit code 1 instead of an unhandled dispatcher exception.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Created before the container so the same, already applied instance can be registered as
        // IThemeService in ConfigureServices.
        var themeService = new ThemeService();
        themeService.Apply(AppTheme.System);
        LocalizationService.ApplyLanguage(this, "fr");

        // Styles globaux de l'interface : un seul dictionnaire fusionné.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/zenmeTor;component/Themes/AppStyles.xaml", UriKind.Absolute),
        });

        // Only assigned inside the try; the catch always returns, so paths is set once the block
        // is passed.
        AppPaths paths;
        try
        {
            ApplicationLifetime.WaitForPreviousInstance(e.Args);
            paths = AppPaths.CreateDefault();

            // When the database is missing, the operator may relocate it
            // before the data folders are created.
            if (!paths.DatabaseExists && paths.CanRelocate)
            {
                // The prompt is the first window shown, so WPF may adopt it as MainWindow;
                // explicit shutdown mode and clearing MainWindow keep its closing from ending the
                // application.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var resolved = Views.Dialogs.DataFileMissingWindow.Prompt(paths);
                MainWindow = null;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                // Null means the operator dismissed the prompt without choosing a location.
                if (resolved is null)
                {
                    Shutdown();
                    return;
                }

                paths = resolved;
            }

            // Folders are created only after any relocation, and the logger below needs them, so
            // these two steps must stay in this order.
            paths.EnsureCreated();
            Log.Logger = LoggingConfiguration.CreateLogger(paths, LogEventLevel.Information);
        }
        catch (Exception ex)
        {
            // The Serilog logger may not exist yet here, so the error goes only to a message box.
            MessageBox.Show(
                "Impossible d'initialiser le dossier de données :" + Environment.NewLine + ex.Message,
                "zenmeTor",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // Registered after Log.Logger is configured so the handlers write to the real log.
        RegisterGlobalExceptionHandlers();

        try
        {
            // ValidateOnBuild makes a bad registration throw here, where the outer catch reports
            // it.
            _services = ConfigureServices(paths, themeService);
            _logger = _services.GetRequiredService<ILogger<App>>();
            _logger.LogInformation(
                "Démarrage d'zenmeTor {Version} (.NET {Runtime}, {Arch})",
                typeof(App).Assembly.GetName().Version,
                Environment.Version,
                RuntimeInformation.ProcessArchitecture);

            var migration = paths.MigrationReport;
            if (migration is not null)
            {
                _logger.LogInformation("Emplacement des données : {Report}", migration);
            }

            // Surface a migration that did not finish (data may still sit in the legacy folder) and
            // confirm one that did, instead of leaving the operator to discover it in the log.
            if (paths.MoveFailed || paths.MoveSucceeded)
            {
                MessageBox.Show(
                    paths.MigrationReport,
                    "zenmeTor",
                    MessageBoxButton.OK,
                    paths.MoveFailed ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }

            // The schema is prepared before the vault initializes and before the settings read
            // below.
            await _services.GetRequiredService<DatabaseInitializer>().InitializeAsync();

            var vault = _services.GetRequiredService<IVaultService>();
            await vault.InitializeAsync();
            // Tracking is hooked only after the vault has initialized.
            RegisterVaultActivityTracking(vault);

            var window = _services.GetRequiredService<MainWindow>();
            try
            {
                // A read or parse failure of the stored placement is only logged; the window then
                // opens with its default placement.
                var stored = await _services.GetRequiredService<IApplicationSettingsRepository>().GetAsync(SettingKeys.WindowPlacement);
                window.ApplyPlacement(WindowPlacement.Parse(stored));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Position de fenêtre enregistrée ignorée");
            }

            // Built before the window is shown.
            _services.GetRequiredService<CredentialCaptureService>();

            // Set explicitly so that, with OnMainWindowClose, closing this window shuts the
            // application down.
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Échec du démarrage");
            MessageBox.Show(
                $"zenmeTor n'a pas pu démarrer :{Environment.NewLine}{ex.Message}{Environment.NewLine}{Environment.NewLine}Journal : {paths.LogsDirectory}",
                "zenmeTor",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Exit code 1 signals a failed start; OnExit still runs and disposes whatever was
            // built.
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Null when startup failed before the container was built.
            if (_services is not null)
            {
                // Bounded wait so an exiting UI thread can't hang on a stuck service.
                Task.Run(async () => await _services.DisposeAsync()).Wait(TimeSpan.FromSeconds(10));
            }
        }
        catch (Exception ex)
        {
            // Catches disposal errors surfaced through Wait; a timeout does not throw, Wait just
            // returns false and exit continues.
            Log.Error(ex, "Erreur lors de la libération des services");
        }
        finally
        {
            // Last log entry; nothing can be logged after CloseAndFlush.
            Log.Information("Arrêt d'zenmeTor (code {ExitCode})", e.ApplicationExitCode);
            Log.CloseAndFlush();

            // Runs after the log is flushed, just before WPF finishes exiting.
            ApplicationLifetime.StartNewInstanceIfRequested();
            base.OnExit(e);
        }
    }

    private static ServiceProvider ConfigureServices(AppPaths paths, ThemeService themeService)
    {
        var services = new ServiceCollection();

        services.AddLogging(builder =>
        {
            // Removing the default providers leaves Serilog, writing to the Log.Logger configured
            // at startup, as the only sink.
            builder.ClearProviders();
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddSerilog();
        });

        services.AddSingleton(paths);
        services.AddZenmeTorCore();
        // Uses the resolved path, which may be the location chosen in the relocation prompt.
        services.AddZenmeTorData(paths.DatabasePath);
        services.AddZenmeTorProtocols();
        // WebView2 keeps its user data under the data directory, while the terminal files are read
        // from the application folder.
        services.AddSingleton(new TerminalHostOptions(
            userDataFolder: Path.Combine(paths.DataDirectory, "WebView2"),
            distributionRoot: Path.Combine(AppContext.BaseDirectory, "Terminal")));

        // Credential resolution reports what is needed through a narrow port.
        services.AddSingleton<ConnectionPromptService>();
        // Forwarding factory so the port and the concrete type resolve to one shared instance;
        // ConnectionEditorHost below uses the same pattern.
        services.AddSingleton<IConnectionPrompts>(sp => sp.GetRequiredService<ConnectionPromptService>());
        services.AddSingleton<CredentialCaptureService>();

        services.AddZenmeTorSecurity();

        services.AddSingleton<ConfigurationTransferService>();

        // Desktop implementations of the Core ports, plus the process-wide UI services.
        services.AddSingleton<IVaultUnlockPrompt, VaultUnlockPromptService>();
        services.AddSingleton<IThemeService>(themeService);
        services.AddSingleton<ILocalizer, LocalizationService>();
        services.AddSingleton<IUiDispatcher, WpfUiDispatcher>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IStatusService, StatusService>();
        services.AddSingleton<IApplicationLifetime, ApplicationLifetime>();
        services.AddSingleton<ConnectionEditorHost>();
        services.AddSingleton<IConnectionEditorHost>(sp => sp.GetRequiredService<ConnectionEditorHost>());

        services.AddSingleton<ViewModels.Explorer.ExplorerViewModel>();
        services.AddSingleton<ViewModels.MainWindowViewModel>();
        services.AddSingleton<MainWindow>();

        // ValidateScopes also makes resolving a scoped service from the root provider throw.
        return services.BuildServiceProvider(new ServiceProviderOptions
        {
            ValidateOnBuild = true,
            ValidateScopes = true,
        });
    }

    private static void RegisterVaultActivityTracking(IVaultService vault)
    {
        // Report any input to the vault, throttled to once per ten seconds.
        var lastNotification = DateTime.MinValue;
        // The closure variable is shared across events; DateTime.MinValue makes the first input
        // always notify. Example: input at 0 s notifies, at 5 s is ignored, at 10.5 s notifies
        // again; exactly 10 s later does not, since the test is strict.
        InputManager.Current.PreProcessInput += (_, _) =>
        {
            var now = DateTime.UtcNow;
            if (now - lastNotification > TimeSpan.FromSeconds(10))
            {
                lastNotification = now;
                vault.NotifyActivity();
            }
        };

        // Console or remote disconnect and session lock lock the vault; every other switch reason,
        // such as unlock, is ignored.
        SystemEvents.SessionSwitch += (_, args) =>
        {
            if (args.Reason is SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect
                or SessionSwitchReason.SessionLock)
            {
                vault.Lock();
            }
        };
    }

    private void RegisterGlobalExceptionHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Exception de tâche non observée");
            // Marking it observed stops the runtime from escalating the exception.
            args.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception, in which case the cast yields null and
            // only the message is logged.
            Log.Fatal(args.ExceptionObject as Exception, "Exception non gérée (fin du processus : {Terminating})", args.IsTerminating);
        };
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Exception non gérée sur le thread d'interface");
        MessageBox.Show(
            $"Une erreur inattendue est survenue :{Environment.NewLine}{e.Exception.Message}{Environment.NewLine}{Environment.NewLine}Les détails ont été enregistrés dans le journal.",
            "zenmeTor",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking it handled keeps the application running after the error is shown.
        e.Handled = true;
    }
}
