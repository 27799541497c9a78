using System.Windows;
using System.Windows.Threading;

namespace ZenmeTor.App.Services;

/// <summary>
/// Marshalling de l'UI. Les collections observables doivent être mises à jour sur le thread d'UI.
/// </summary>
public interface IUiDispatcher
{
    /// <summary>
    /// Runs the action later on the UI thread without waiting for it.
    /// </summary>
    void Post(Action action);
}
