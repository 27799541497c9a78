/*
 * View models for an explorer tree of folders and connections. The base class holds a node's
 * identity, its child nodes and two observable flags. A change to IsSelected is reported to the
 * owner through the callback passed to the constructor. A change to IsExpanded goes through a
 * virtual hook, which folder nodes override to refresh their icon and report the expansion.
 * Connection nodes build their label, address, icon and tooltip from the wrapped entry each time
 * they are read.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeTor.App.Resources;
using ZenmeTor.Core.Models;

namespace ZenmeTor.App.ViewModels.Explorer;

public abstract partial class TreeNodeViewModel : ObservableObject
{
    /// <summary>
    /// Called with the node and its new IsSelected value; the call is skipped if the delegate is
    /// null.
    /// </summary>
    private readonly Action<TreeNodeViewModel, bool> _selectionChanged;

    protected TreeNodeViewModel(Guid id, string name, Action<TreeNodeViewModel, bool> selectionChanged)
    {
        Id = id;
        Name = name;
        _selectionChanged = selectionChanged;
    }

    public Guid Id { get; }

    public string Name { get; }

    public ObservableCollection<TreeNodeViewModel> Children { get; } = new();

    public abstract string Glyph { get; }

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// The toolkit calls this generated hook only after the stored value actually changes, so
    /// assigning the current value reports nothing.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _selectionChanged?.Invoke(this, value);

    partial void OnIsExpandedChanged(bool value) => OnExpandedChanged(value);

    /// <summary>
    /// The base version does nothing; subclasses override it to react to expansion.
    /// </summary>
    protected virtual void OnExpandedChanged(bool value)
    {
    }
}

public sealed class FolderNodeViewModel : TreeNodeViewModel
{
    private readonly Action<FolderNodeViewModel, bool> _expansionChanged;

    public FolderNodeViewModel(
        ConnectionFolder folder,
        int connectionCount,
        Action<TreeNodeViewModel, bool> selectionChanged,
        Action<FolderNodeViewModel, bool> expansionChanged)
        : base(folder.Id, folder.Name, selectionChanged)
    {
        Folder = folder;
        ConnectionCount = connectionCount;
        _expansionChanged = expansionChanged;
    }

    public ConnectionFolder Folder { get; }

    public int ConnectionCount { get; }

    public string CountText => ConnectionCount.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Glyph is computed from IsExpanded rather than stored, so it raises no change notification of
    /// its own.
    /// </summary>
    public override string Glyph => IsExpanded ? Glyphs.FolderOpen : Glyphs.Folder;

    protected override void OnExpandedChanged(bool value)
    {
        // Without this explicit notification, the bound icon would not switch between the open and
        // closed folder glyphs.
        OnPropertyChanged(nameof(Glyph));
        _expansionChanged?.Invoke(this, value);
    }
}

public sealed class ConnectionNodeViewModel : TreeNodeViewModel
{
    public ConnectionNodeViewModel(
        ConnectionEntry connection,
        bool isProtocolAvailable,
        Action<TreeNodeViewModel, bool> selectionChanged)
        : base(connection.Id, connection.Name, selectionChanged)
    {
        Connection = connection;
        IsProtocolAvailable = isProtocolAvailable;
    }

    public ConnectionEntry Connection { get; }

    public bool IsProtocolAvailable { get; }

    public string ProtocolLabel => ProtocolDefaults.GetShortName(Connection.Protocol);

    /// <summary>
    /// The port is shown only when it differs from the protocol default: host "srv" on the default
    /// port gives "srv", and on 2222 gives "srv:2222", formatted with invariant culture.
    /// </summary>
    public string Address =>
        Connection.Port == ProtocolDefaults.GetDefaultPort(Connection.Protocol)
            ? Connection.Host
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Connection.Host}:{Connection.Port}");

    public bool IsFavorite => Connection.IsFavorite;

    public string? Color => Connection.Color;

    public override string Glyph => Glyphs.ForProtocol(Connection.Protocol);

    public string ToolTip
    {
        get
        {
            // The first two lines are always present; username, tags and description are added
            // only when they have content.
            var lines = new List<string> { $"{Connection.Name} — {ProtocolLabel}", Address };
            if (!string.IsNullOrWhiteSpace(Connection.Username))
            {
                lines.Add(Connection.Username);
            }

            if (Connection.Tags.Count > 0)
            {
                lines.Add(string.Join(", ", Connection.Tags));
            }

            if (!string.IsNullOrWhiteSpace(Connection.Description))
            {
                lines.Add(Connection.Description);
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}
