using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ZenmeTor.App.Resources;
using ZenmeTor.App.Services;
using ZenmeTor.App.ViewModels.Explorer;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Protocols;

namespace ZenmeTor.App.ViewModels.Tabs;

/// <summary>
/// What a protocol tile shows: its name, description and support status.
/// </summary>
public sealed record ProtocolStatus(
    ProtocolType Protocol,
    string Name,
    string Description,
    bool IsAvailable,
    string StatusText);

/// <summary>
/// A card of the welcome page's "recent" row. It carries the welcome page's own display
/// values: address, relative time (resolved with <see cref="TimeProvider"/>, so testable)
/// and the full date/time tooltip.
/// </summary>
public sealed record ConnectionCardItem(
    ConnectionEntry Connection,
    string Address,
    string When,
    string WhenToolTip,
    bool CanConnect)
{
    /// <summary>Connection id.</summary>
    public System.Guid Id => Connection.Id;

    /// <summary>Display name.</summary>
    public string Name => Connection.Name;

    /// <summary>The connection's protocol.</summary>
    public ProtocolType Protocol => Connection.Protocol;
}

/// <summary>
/// The "Welcome" main tab: the <b>welcome page/dashboard</b> shown at start.
///
/// It is fed from the explorer's data and holds no selection, folder or connection itself:
/// <list type="bullet">
/// <item><description><b>Recent connections</b>; clicking a card moves the focus to its row in the tree.</description></item>
/// <item><description><b>Favourites</b> open with "Connect", the same way the explorer opens a connection.</description></item>
/// <item><description><b>Protocols</b> with their support status: supported or planned.</description></item>
/// </list>
/// </summary>
public sealed partial class WelcomeTabViewModel : TabViewModelBase
{
    /// <summary>Most favourites shown on the welcome page.</summary>
    private const int FavoritesShown = 6;

    private readonly ILocalizer _localizer;
    private readonly TimeProvider _clock;

    public WelcomeTabViewModel(
        ExplorerViewModel explorer,
        IConnectionFactory factory,
        ILocalizer localizer,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(explorer);
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(localizer);

        Explorer = explorer;
        _localizer = localizer;
        // An injected clock makes the relative time labels testable; without one the system clock
        // is used.
        _clock = clock ?? TimeProvider.System;

        Title = localizer["Welcome.TabTitle"];
        Glyph = Glyphs.Home;
        IconKey = "Icon.Home";

        // The protocol strip never changes; when the catalog changes, only the contents of the
        // recent and favourites boxes are refreshed.
        Protocols = new ReadOnlyCollection<ProtocolStatus>(
            ProtocolDefaults.All.Select(p => new ProtocolStatus(
                p,
                ProtocolDefaults.GetShortName(p),
                localizer[$"Welcome.ProtocolDescription.{p}"],
                factory.IsSupported(p),
                factory.IsSupported(p)
                    ? localizer["Welcome.ProtocolAvailable"]
                    : localizer["Welcome.ProtocolPlanned"])).ToList());

        // The explorer usually lives longer than this tab, so this subscription keeps the tab
        // reachable until Dispose removes it.
        explorer.CatalogChanged += OnCatalogChanged;
        // Listens to its own changes so that selecting the tab can refresh the relative "when"
        // labels, which otherwise go stale.
        PropertyChanged += OnSelfPropertyChanged;
    }

    /// <summary>The explorer that provides the cards' data and actions.</summary>
    public ExplorerViewModel Explorer { get; }

    public IReadOnlyList<ProtocolStatus> Protocols { get; }

    /// <summary>Summary giving the number of supported protocols and the total.</summary>
    public string AvailableProtocolsText =>
        _localizer.Format("Welcome.ProtocolsSummary",
            Protocols.Count(p => p.IsAvailable), Protocols.Count);

    /// <summary>Recently used connections, in the order of the explorer's
    /// <see cref="ExplorerViewModel.RecentConnections"/> list.</summary>
    public IReadOnlyList<ConnectionCardItem> RecentConnections
    {
        get
        {
            // A fresh list is built on every read, so "when" labels are recomputed against the
            // current time whenever a binding re-reads after a change notification.
            return new ReadOnlyCollection<ConnectionCardItem>(Explorer.RecentConnections.Select(CreateItem).ToList());
        }
    }

    /// <summary>Whether any connection was used recently.</summary>
    public bool HasRecentConnections => Explorer.RecentConnections.Count > 0;

    /// <summary>
    /// Shows at most FavoritesShown (6) favourites; FavoriteCount still reports the full number.
    /// </summary>
    public IReadOnlyList<ConnectionCardItem> FavoriteConnections
    {
        get
        {
            return new ReadOnlyCollection<ConnectionCardItem>(Explorer.FavoriteConnections
                .Take(FavoritesShown)
                .Select(CreateItem)
                .ToList());
        }
    }

    /// <summary>Whether there is any favourite.</summary>
    public bool HasFavoriteConnections => Explorer.FavoriteConnections.Count > 0;

    /// <summary>Total number of connections.</summary>
    public int ConnectionCount => Explorer.ConnectionCount;

    public int FolderCount => Explorer.FolderCount;

    public int FavoriteCount => Explorer.FavoriteConnections.Count;

    /// <summary><c>true</c> when the catalog holds no connection.</summary>
    public bool IsCatalogEmpty => Explorer.ConnectionCount == 0;


    [RelayCommand]
    private void RevealConnection(ConnectionCardItem? item)
    {
        if (item is not null)
        {
            Explorer.RevealConnection(item.Id);
        }
    }

    /// <summary>
    /// Concurrent runs are allowed so a slow connection does not block opening another card
    /// meanwhile.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ConnectAsync(ConnectionCardItem? item)
    {
        if (item is not null)
        {
            await Explorer.OpenConnectionAsync(item.Connection);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Explorer.CatalogChanged -= OnCatalogChanged;
            PropertyChanged -= OnSelfPropertyChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The stored time is UTC and the comparison is made in local time, so "today" and "yesterday"
    /// follow the user's calendar day. A delta under one minute, including a future time, gives
    /// "just now".
    /// </summary>
    internal static string FormatRelative(System.DateTime utc, System.DateTimeOffset now, ILocalizer localizer)
    {
        var local = utc.ToLocalTime();
        var nowLocal = now.LocalDateTime;
        var delta = nowLocal - local;

        var culture = CultureInfo.CurrentCulture;

        if (delta < System.TimeSpan.FromMinutes(1))
        {
            return localizer["Welcome.When.JustNow"];
        }

        if (delta < System.TimeSpan.FromHours(1))
        {
            // The minutes value is truncated: a delta of 59.9 minutes shows as 59.
            return localizer.Format("Welcome.When.Minutes", (int)delta.TotalMinutes);
        }

        var time = local.ToString("t", culture);

        if (local.Date == nowLocal.Date)
        {
            return localizer.Format("Welcome.When.Today", time);
        }

        // If the last connection was at 23:50 yesterday and now is 00:10, delta is 20 minutes and
        // the minutes branch above wins before this check.
        if (local.Date == nowLocal.Date.AddDays(-1))
        {
            return localizer.Format("Welcome.When.Yesterday", time);
        }

        // Covers the six days before yesterday by weekday name; seven or more days back falls
        // through to the short date.
        if (local.Date > nowLocal.Date.AddDays(-7))
        {
            return localizer.Format(
                "Welcome.When.ThisWeek",
                local.ToString("dddd", culture),
                time);
        }

        return local.ToString("d", culture);
    }

    private ConnectionCardItem CreateItem(ConnectionEntry connection)
    {
        // The port is shown only when it is set and differs from the protocol default, e.g.
        // host:2222 for SSH, while port 22 or 0 shows the host alone.
        var address = connection.Port > 0 && connection.Port != ProtocolDefaults.GetDefaultPort(connection.Protocol)
            ? string.Create(CultureInfo.InvariantCulture, $"{connection.Host}:{connection.Port}")
            : connection.Host;

        var when = connection.LastConnectedUtc is { } lastConnected
            ? FormatRelative(lastConnected, _clock.GetLocalNow(), _localizer)
            : string.Empty;

        // An empty tooltip is used when the connection has never been opened; "F" gives the full
        // local date and time.
        var whenToolTip = connection.LastConnectedUtc
            ?.ToLocalTime()
            .ToString("F", CultureInfo.CurrentCulture) ?? string.Empty;

        return new ConnectionCardItem(
            connection,
            address,
            when,
            whenToolTip,
            Explorer.IsProtocolSupported(connection.Protocol));
    }

    /// <summary>
    /// Only a change to selected triggers this; deselecting the tab does nothing.
    /// </summary>
    private void OnSelfPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The lists are notified again when the tab is selected, so the relative times are refreshed.
        if (e.PropertyName == nameof(IsSelected) && IsSelected)
        {
            OnPropertyChanged(nameof(RecentConnections));
            OnPropertyChanged(nameof(FavoriteConnections));
        }
    }

    /// <summary>
    /// The property list below mirrors everything derived from the explorer catalogue; a new
    /// derived property must be added here or its binding will not update.
    /// </summary>
    private void OnCatalogChanged(object? sender, System.EventArgs e)
    {
        OnPropertyChanged(nameof(RecentConnections));
        OnPropertyChanged(nameof(HasRecentConnections));
        OnPropertyChanged(nameof(FavoriteConnections));
        OnPropertyChanged(nameof(HasFavoriteConnections));
        OnPropertyChanged(nameof(ConnectionCount));
        OnPropertyChanged(nameof(FolderCount));
        OnPropertyChanged(nameof(FavoriteCount));
        OnPropertyChanged(nameof(IsCatalogEmpty));
    }
}
