/*
 * Lets a view model close this prompt: its CloseRequested event, tracked across DataContext
 * changes, sets DialogResult to the reported bool.
 */
using ZenmeTor.App.ViewModels.Dialogs;

namespace ZenmeTor.App.Views.Dialogs;

public partial class TextPromptWindow : System.Windows.Window
{
    public TextPromptWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => InputBox.SelectAll();
        DataContextChanged += (_, e) =>
        {
            // Detaching the old view model first keeps a replaced one from closing this window.
            if (e.OldValue is TextPromptViewModel old)
            {
                old.CloseRequested -= OnCloseRequested;
            }
            if (e.NewValue is TextPromptViewModel viewModel)
            {
                viewModel.CloseRequested += OnCloseRequested;
            }
        };
    }

    private void OnCloseRequested(object? sender, bool result) => DialogResult = result;
}
