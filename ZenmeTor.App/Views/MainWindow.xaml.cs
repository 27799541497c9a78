using System.ComponentModel;
using System.Windows;
using ZenmeTor.App.Services;
using ZenmeTor.App.ViewModels;

namespace ZenmeTor.App.Views;

/// <summary>
/// Fenêtre principale : menu, explorateur, onglets et barre d'état, liés à
/// <see cref="MainWindowViewModel"/>.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    private bool _shuttingDown;
    private bool _shutdownDone;

    public MainWindow(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += async (_, _) => await _viewModel.InitializeAsync();
        Closing += OnClosing;
    }

    /// <summary>
    /// Restaure la position enregistrée, ramenée dans l'écran actuel ; sans position, la fenêtre
    /// garde sa place par défaut.
    /// </summary>
    public void ApplyPlacement(WindowPlacement? placement)
    {
        if (placement is null)
        {
            return;
        }

        var virtualScreen = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
        var fitted = placement.FitTo(virtualScreen, SystemParameters.WorkArea, MinWidth, MinHeight);

        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = fitted.Left;
        Top = fitted.Top;
        Width = fitted.Width;
        Height = fitted.Height;
        if (fitted.Maximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// La première fermeture est annulée le temps d'enregistrer la position et de fermer les
    /// sessions sur le thread d'interface, puis la fenêtre se referme pour de bon.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_shutdownDone)
        {
            return;
        }

        e.Cancel = true;
        // A second close request while sessions are closing is simply ignored.
        if (_shuttingDown)
        {
            return;
        }

        _shuttingDown = true;
        try
        {
            // RestoreBounds keeps the normal size of a maximized or minimized window.
            var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            await _viewModel.SaveWindowPlacementAsync(new WindowPlacement(
                bounds.Left, bounds.Top, bounds.Width, bounds.Height, WindowState == WindowState.Maximized));
            await _viewModel.ShutdownAsync();
        }
        finally
        {
            _shutdownDone = true;
            // Queued rather than called here: when both steps finish synchronously this still runs
            // inside Closing, where Close is not allowed.
            _ = Dispatcher.BeginInvoke(new Action(Close));
        }
    }
}
