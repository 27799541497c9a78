using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace ZenmeTor.App.Services;

/// <inheritdoc cref="IApplicationLifetime"/>
public sealed class ApplicationLifetime : IApplicationLifetime
{
    /// <summary>
    /// Argument passé à une instance lancée après un redémarrage : elle patiente le temps
    /// que la précédente soit arrêtée, pour que les deux ne fonctionnent pas en même temps.
    /// </summary>
    public const string WaitForSwitch = "--wait-for";

    /// <summary>
    /// Vrai quand la fermeture de la fenêtre principale doit relancer l'application.
    /// </summary>
    public static bool RestartPending { get; private set; }

    public void Restart()
    {
        // The flag is set before closing because the shutdown path reads it to decide whether to
        // start a new instance.
        RestartPending = true;
        Application.Current?.MainWindow?.Close();
    }

    /// <summary>
    /// Démarre la nouvelle instance si la fermeture était un redémarrage.
    /// </summary>
    public static void StartNewInstanceIfRequested()
    {
        if (!RestartPending || Environment.ProcessPath is not { } path)
        {
            return;
        }

        // The new process gets this process id after the switch, so it can wait for this one to
        // exit before continuing.
        Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            ArgumentList = { WaitForSwitch, Environment.ProcessId.ToString(CultureInfo.InvariantCulture) },
        });
    }

    /// <summary>
    /// Suspend le démarrage le temps que l'instance précédente se ferme.
    /// </summary>
    public static void WaitForPreviousInstance(IReadOnlyList<string> args)
    {
        var index = args.ToList().IndexOf(WaitForSwitch);
        // Missing switch, no following value, or a value that is not a plain unsigned integer
        // means startup goes on without waiting.
        if (index < 0 || index + 1 >= args.Count || !int.TryParse(args[index + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
        {
            return;
        }

        try
        {
            using var previous = Process.GetProcessById(pid);
            // The wait is capped at 30 seconds, after which startup proceeds even if the old
            // instance is still running.
            previous.WaitForExit(TimeSpan.FromSeconds(30));
        }
        catch (ArgumentException)
        {
            // L'instance a quitté juste avant : rien à attendre.
        }
    }
}
