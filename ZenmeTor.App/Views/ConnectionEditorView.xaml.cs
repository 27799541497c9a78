using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;

namespace ZenmeTor.App.Views;

public partial class ConnectionEditorView : UserControl
{
    public ConnectionEditorView()
    {
        InitializeComponent();

        // Every (re)opening of the editor puts the cursor back in the name field.
        IsVisibleChanged += (_, e) =>
        {
            // Skips refocusing when a child already holds keyboard focus, so it is not taken away
            // from it.
            if (e.NewValue is true && !IsKeyboardFocusWithin)
            {
                // Deferred to input priority because the box cannot take focus until it is laid
                // out and visible.
                Dispatcher.BeginInvoke(() => NameBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
            }
        };
    }
}
