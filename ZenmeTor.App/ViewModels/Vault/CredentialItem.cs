using ZenmeTor.Core.Security;

namespace ZenmeTor.App.ViewModels.Vault;

/// <summary>
/// One row in the Vault list — a summary plus the human labels and the
/// usage text, pre-computed for display.
/// </summary>
public sealed record CredentialItem(
    CredentialSummary Summary,
    string KindLabel,
    string Account,
    string Usage);
