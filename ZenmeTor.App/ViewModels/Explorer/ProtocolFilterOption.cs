using ZenmeTor.Core.Models;

namespace ZenmeTor.App.ViewModels.Explorer;

/// <summary>
/// An option of the explorer tree's protocol filter. The "All" option is
/// represented by a <see langword="null"/> protocol.
/// </summary>
public sealed record ProtocolFilterOption(ProtocolType? Protocol, string Label)
{
    /// <summary>Text shown in the drop-down list.</summary>
    public override string ToString() => Label;
}
