using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeTor.Core.Models;

namespace ZenmeTor.App.ViewModels.Tabs;

/// <summary>
/// Uygulamada açılan tüm sekmelerin ortak tabanı.
/// </summary>
public abstract partial class TabViewModelBase : ObservableObject, IDisposable
{
    /// <summary>
    /// Title and Glyph start as empty strings so bindings never see null before a derived tab
    /// assigns them.
    /// </summary>
    protected TabViewModelBase()
    {
        Title = string.Empty;
        Glyph = string.Empty;
    }

    /// <summary>Sekme başlığı.</summary>
    [ObservableProperty]
    public partial string Title { get; protected set; }

    /// <summary>
    /// Sekme başlığının üzerine geldiğinde görünen kısa bilgi.
    /// </summary>
    [ObservableProperty]
    public partial string ToolTip { get; protected set; }

    /// <summary>Sekme çubuğunda gösterilen simge karakteri.</summary>
    [ObservableProperty]
    public partial string Glyph { get; protected set; }

    /// <summary>Bu sekme şu an aktif mi?</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Sekme çubuğundaki vurgu renginin tonu.
    /// </summary>
    [ObservableProperty]
    public partial string AccentColor { get; protected set; }

    /// <summary>
    /// Sekme çubuğunda gösterilecek ikonun anahtarı (örn. "Icon.Home").
    /// </summary>
    public string? IconKey { get; protected set; }

    /// <summary>
    /// Sekmenin taşıdığı protokol (ör. <see cref="ProtocolType.Ssh"/>).
    /// Ana sekmeler (hoşgeldin) protokol taşımadığından <c>null</c> kalır.
    /// </summary>
    public ProtocolType? Protocol { get; protected set; }

    /// <summary>
    /// Whether the user may close this tab; tabs that must stay open override this to return false.
    /// </summary>
    public virtual bool CanClose => true;

    /// <summary>
    /// Runs the virtual cleanup and suppresses finalization, so derived tabs put their
    /// unsubscribing in Dispose(bool), never here.
    /// </summary>
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Derived tabs override this to detach event handlers; call the base method last.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }
}
