namespace ZenmeTor.App.ViewModels.Explorer;

/// <summary>View-mode choice for the explorer, displayed by its label.</summary>
public sealed record ViewModeOption(ExplorerViewMode Mode, string Label)
{
    /// <summary>
    /// Overridden so list controls without a display template show only the label.
    /// </summary>
    public override string ToString() => Label;
}
