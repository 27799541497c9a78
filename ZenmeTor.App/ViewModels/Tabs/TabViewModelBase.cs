using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeTor.Core.Models;

namespace ZenmeTor.App.ViewModels.Tabs;

/// <summary>
/// Common base of every tab opened in the application.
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

    /// <summary>Tab title.</summary>
    [ObservableProperty]
    public partial string Title { get; protected set; }

    /// <summary>
    /// Short hint shown when the pointer rests on the tab title.
    /// </summary>
    [ObservableProperty]
    public partial string ToolTip { get; protected set; }

    /// <summary>Icon character shown in the tab strip.</summary>
    [ObservableProperty]
    public partial string Glyph { get; protected set; }

    /// <summary>Whether this tab is the active one.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Shade of the accent colour in the tab strip.
    /// </summary>
    [ObservableProperty]
    public partial string AccentColor { get; protected set; }

    /// <summary>
    /// Key of the icon to show in the tab strip (e.g. "Icon.Home").
    /// </summary>
    public string? IconKey { get; protected set; }

    /// <summary>
    /// Protocol the tab carries (e.g. <see cref="ProtocolType.Ssh"/>).
    /// Stays <c>null</c> for the main tabs (welcome), which carry no protocol.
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
