using ZenmeTor.Core.Models;

namespace ZenmeTor.App.ViewModels.Explorer;

/// <summary>
/// Gezgin ağacındaki protokol süzgecinin seçeneği. "Tümü" seçeneği
/// <see langword="null"/> protokolle temsil edilir.
/// </summary>
public sealed record ProtocolFilterOption(ProtocolType? Protocol, string Label)
{
    /// <summary>Açılan listede görünen metin.</summary>
    public override string ToString() => Label;
}
