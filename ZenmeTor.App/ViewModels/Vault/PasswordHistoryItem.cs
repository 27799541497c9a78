using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.ViewModels.Vault;

/// <summary>
/// One row of the password-history list. The decrypted password is revealed
/// on demand.
/// </summary>
public sealed partial class PasswordHistoryItem : ObservableObject
{
    public PasswordHistoryItem(PasswordHistoryEntry entry, string replacedText)
    {
        this.Entry = entry;
        this.ReplacedText = replacedText;
    }

    public PasswordHistoryEntry Entry { get; }

    public string ReplacedText { get; }

    /// <summary>
    /// A null username shows as empty text, so bindings never receive null.
    /// </summary>
    public string Account => this.Entry.Username ?? string.Empty;

    /// <summary>
    /// Setting this also raises a change for IsRevealed; null means the password is hidden.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRevealed))]
    public partial string? Revealed { get; set; }

    public bool IsRevealed => this.Revealed is not null;
}
