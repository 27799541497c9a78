using System.Windows;

namespace ZenmeTor.App.Services;

/// <summary>
/// Dispatch vers le thread UI WPF : exécute directement si déjà sur le thread d'UI,
/// sinon poste sur le Dispatcher. Pas d'attente synchrone (≠ Dispatcher.Invoke) :
/// les callbacks de journal sont déclenchés depuis des threads de travail.
/// </summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        var dispatcher = Application.Current?.Dispatcher;
        // With no application or when already on the UI thread, the action runs inline and
        // synchronously; callers must not assume it is deferred.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Queued without waiting, so a worker thread never blocks on the UI thread.
        dispatcher.BeginInvoke(action);
    }
}
