/*
 * Backs the dialog that creates a connection entry or edits one. The constructor builds the fixed
 * option lists and fills the editable properties from the original entry or from defaults. It then
 * asks the selected protocol's factory for a settings editor. Changing the protocol replaces that
 * editor and resets the port if it still held the old protocol's default. Save parses the port and
 * builds a fresh entry. It gathers errors from the shared validator and the settings editor, then
 * either shows them or stores Result and raises CloseRequested with true; Cancel raises it with
 * false.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenmeTor.App.Services;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Services;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.App.ViewModels.Dialogs;

/// <summary>View model of the new/edit connection dialog.</summary>
public sealed partial class ConnectionEditorViewModel : ObservableObject
{
    /// <summary>
    /// Null for a new entry. Otherwise its Id, IconKey, CreatedUtc and LastConnectedUtc carry into
    /// every saved entry, and so does its settings JSON while the protocol is unchanged.
    /// </summary>
    private readonly ConnectionEntry? _original;
    private readonly ILocalizer _localizer;
    private readonly IReadOnlyDictionary<ProtocolType, IProtocolSettingsEditorFactory> _settingsEditors;

    /// <param name="original">The entry being edited; null for a new one.</param>
    /// <param name="availableProtocols">The protocols that are implemented.</param>
    /// <param name="settingsEditors">The factory of each protocol's own settings editor.</param>
    public ConnectionEditorViewModel(ConnectionEntry? original,
        IReadOnlyList<FolderOption> folders,
        Guid? defaultFolderId,
        IReadOnlyCollection<ProtocolType> availableProtocols,
        IReadOnlyDictionary<ProtocolType, IProtocolSettingsEditorFactory> settingsEditors,
        IReadOnlyList<CredentialSummary> credentials,
        ILocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        var credOptions = new List<CredentialOption>
        {
            new(null, localizer["Editor.NoCredential"])
        };
        credOptions.AddRange(credentials.Select(c => new CredentialOption(
            c.Id,
            string.IsNullOrEmpty(c.Username)
                ? c.Name
                : $"{c.Name} ({(c.Domain is null ? c.Username : $"{c.Domain}\\{c.Username}")})")));
        CredentialOptions = [.. credOptions];
        // A credential id that is no longer in the list falls back to the no-credential option at
        // index 0.
        SelectedCredential = CredentialOptions.FirstOrDefault(o => o.Id == original?.CredentialId) ?? CredentialOptions[0];
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(availableProtocols);
        _original = original;
        _localizer = localizer;
        _settingsEditors = settingsEditors;
        Title = localizer[original is null ? "Editor.TitleNew" : "Editor.TitleEdit"];

        Folders = folders;
        // Every known protocol is listed, in ProtocolDefaults.All order. Ones missing from
        // availableProtocols get the not-yet-available label and false as the third argument.
        Protocols = [.. ProtocolDefaults.All.Select(p => new ProtocolOption(p,
            availableProtocols.Contains(p) ? ProtocolDefaults.GetShortName(p)
                                           : localizer.Format("Editor.ProtocolNotYetAvailable", ProtocolDefaults.GetShortName(p)),
            availableProtocols.Contains(p)))];
        Colors =
        [
            new ColorOption(null, localizer["Color.None"]),
            new ColorOption("#0078D4", localizer["Color.Blue"]),
            new ColorOption("#107C10", localizer["Color.Green"]),
            new ColorOption("#CA5010", localizer["Color.Orange"]),
            new ColorOption("#C42B1C", localizer["Color.Red"]),
            new ColorOption("#8764B8", localizer["Color.Purple"]),
            new ColorOption("#038387", localizer["Color.Teal"]),
            new ColorOption("#7A7574", localizer["Color.Gray"])
        ];

        SelectedProtocol = Protocols.First(p => p.Protocol == (original?.Protocol ?? ProtocolType.Rdp));
        Name = original?.Name ?? string.Empty;
        Host = original?.Host ?? string.Empty;
        // A new entry starts on the default port of the protocol selected just above.
        var port = original?.Port ?? ProtocolDefaults.GetDefaultPort(SelectedProtocol.Protocol);
        PortText = port.ToString(CultureInfo.InvariantCulture);
        Username = original?.Username ?? string.Empty;
        Description = original?.Description ?? string.Empty;
        TagsText = original is null ? string.Empty : TagParser.Format(original.Tags);
        IsFavorite = original?.IsFavorite ?? false;
        // Folders[0] is the fallback when neither the original's folder nor defaultFolderId
        // matches, so an empty folder list throws here.
        SelectedFolder = Folders.FirstOrDefault(f => f.Id == (original?.FolderId ?? defaultFolderId)) ?? Folders[0];
        // Matching ignores case, so "#0078d4" selects Blue. An unknown or null color selects the
        // first option.
        SelectedColor = Colors.FirstOrDefault(c => string.Equals(c.Hex, original?.Color, StringComparison.OrdinalIgnoreCase)) ?? Colors[0];
        ValidationMessage = string.Empty;
        UpdateSettingsEditor();
    }

    /// <summary>
    /// Replacing the editor also raises change notifications for the two derived properties below,
    /// so the settings section shows, hides and retitles itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProtocolSettings), nameof(ProtocolSettingsTitle))]
    public partial IProtocolSettingsEditor? ProtocolSettingsEditor { get; private set; }

    public bool HasProtocolSettings => ProtocolSettingsEditor is not null;

    public string ProtocolSettingsTitle => _localizer.Format(
        "Editor.ProtocolSettings", ProtocolDefaults.GetShortName(SelectedProtocol.Protocol));

    private void UpdateSettingsEditor()
    {
        // Stored JSON is handed over only when the protocol matches the original's; otherwise the
        // factory gets null. A protocol without a factory gets no editor, and HasProtocolSettings
        // turns false.
        ProtocolSettingsEditor = _settingsEditors.TryGetValue(SelectedProtocol.Protocol, out var factory)
            ? factory.Create(_original is not null && _original.Protocol == SelectedProtocol.Protocol
                ? _original.ProtocolSettingsJson
                : null)
            : null;
    }

    /// <summary>true closes after saving, false closes after cancelling.</summary>
    public event EventHandler<bool>? CloseRequested;

    public string Title { get; }

    public IReadOnlyList<FolderOption> Folders { get; }

    public IReadOnlyList<ProtocolOption> Protocols { get; }

    public IReadOnlyList<ColorOption> Colors { get; }

    public IReadOnlyList<CredentialOption> CredentialOptions { get; }

    [ObservableProperty]
    public partial CredentialOption SelectedCredential { get; set; }

    [ObservableProperty]
    public partial string Name { get; set; }

    [ObservableProperty]
    public partial string Host { get; set; }

    [ObservableProperty]
    public partial string PortText { get; set; }

    [ObservableProperty]
    public partial ProtocolOption SelectedProtocol { get; set; }

    [ObservableProperty]
    public partial string Username { get; set; }

    [ObservableProperty]
    public partial FolderOption SelectedFolder { get; set; }

    [ObservableProperty]
    public partial string Description { get; set; }

    [ObservableProperty]
    public partial string TagsText { get; set; }

    [ObservableProperty]
    public partial ColorOption SelectedColor { get; set; }

    [ObservableProperty]
    public partial bool IsFavorite { get; set; }

    [ObservableProperty]
    public partial string ValidationMessage { get; set; }

    /// <summary>The result set on save (the caller takes it).</summary>
    public ConnectionEntry? Result { get; private set; }

    [RelayCommand]
    private void Save()
    {
        var errors = new List<string>();
        // NumberStyles.None rejects signs, spaces and group separators, so "+22" or " 22" fail, as
        // does a value beyond int range. The default port is only a placeholder so the entry can
        // still be validated and every error reported at once.
        if (!int.TryParse(PortText, NumberStyles.None, CultureInfo.InvariantCulture, out var port))
        {
            errors.Add(_localizer["Editor.InvalidPort"]);
            port = ProtocolDefaults.GetDefaultPort(SelectedProtocol.Protocol);
        }

        var entry = BuildEntry(port);
        errors.AddRange(ConnectionValidator.Validate(entry));

        // When present, the editor's serialized settings replace the JSON that BuildEntry copied
        // from the original.
        var settings = ProtocolSettingsEditor;
        if (settings is not null)
        {
            errors.AddRange(settings.Validate());
            entry.ProtocolSettingsJson = settings.Serialize();
        }

        // Errors are shown one per line, and Result and the dialog stay as they are, so the user
        // can correct and save again.
        if (errors.Count > 0)
        {
            ValidationMessage = string.Join(Environment.NewLine, errors);
            return;
        }

        // Result is set before the event fires, so a handler can read it.
        Result = entry;
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    private ConnectionEntry BuildEntry(int port)
    {
        // One timestamp serves both fields, so a new entry has equal created and modified times.
        var now = DateTime.UtcNow;
        return new ConnectionEntry
        {
            Id = _original?.Id ?? Guid.NewGuid(),
            Name = Name.Trim(),
            Host = Host.Trim(),
            Port = port,
            Protocol = SelectedProtocol.Protocol,
            Username = string.IsNullOrWhiteSpace(Username) ? null : Username.Trim(),
            CredentialId = SelectedCredential.Id,
            FolderId = SelectedFolder.Id,
            Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            Tags = TagParser.Parse(TagsText),
            IconKey = _original?.IconKey,
            Color = SelectedColor.Hex,
            IsFavorite = IsFavorite,
            ProtocolSettingsJson = _original?.Protocol == SelectedProtocol.Protocol
                ? _original.ProtocolSettingsJson
                : null,
            CreatedUtc = _original?.CreatedUtc ?? now,
            ModifiedUtc = now,
            LastConnectedUtc = _original?.LastConnectedUtc
        };
    }

    /// <summary>
    /// oldValue is null only for the constructor's first assignment. Later changes rebuild the
    /// editor, so unsaved edits in the old editor are dropped.
    /// </summary>
    partial void OnSelectedProtocolChanged(ProtocolOption? oldValue, ProtocolOption newValue)
    {
        if (oldValue is null)
        {
            return;
        }

        UpdateSettingsEditor();

        var defaultPort = ProtocolDefaults.GetDefaultPort(oldValue.Protocol).ToString(CultureInfo.InvariantCulture);
        // The port follows the protocol only when it is blank or still equals the old protocol's
        // default. A port the user typed is kept across the switch.
        if (string.IsNullOrWhiteSpace(PortText) || PortText == defaultPort)
        {
            PortText = ProtocolDefaults.GetDefaultPort(newValue.Protocol).ToString(CultureInfo.InvariantCulture);
        }
    }
}
