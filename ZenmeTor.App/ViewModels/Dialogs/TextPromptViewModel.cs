/*
 * Holds a short text prompt and tells its view to close through CloseRequested. OK is enabled only
 * while the text is acceptable.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenmeTor.App.ViewModels.Dialogs;

/// <summary>
/// Saisie d'un texte court (titre d'un onglet, etc.).
/// </summary>
public sealed partial class TextPromptViewModel : ObservableObject
{
    public TextPromptViewModel(string title, string label, string initialValue)
    {
        Title = title;
        Label = label;
        // The fallback keeps Text from ever starting as null.
        Text = initialValue ?? string.Empty;
    }

    public string Title { get; }

    public string Label { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OkCommand))]
    public partial string Text { get; set; }

    /// <summary>
    /// <c>true</c> / <c>false</c> selon le résultat.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>
    /// Accepts non-blank text of at most 200 characters after trimming: "  ab  " counts as 2, and
    /// spaces alone disable OK.
    /// </summary>
    private bool CanOk => !string.IsNullOrWhiteSpace(Text) && Text.Trim().Length <= 200;

    [RelayCommand(CanExecute = nameof(CanOk))]
    private void Ok() => CloseRequested?.Invoke(this, true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);
}
