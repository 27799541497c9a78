/*
 * Four small records act as items for the editor's choice lists, and each overrides ToString so a
 * list that shows items as strings displays the path or label; nullable Id and Hex let an item
 * carry no value.
 */
using ZenmeTor.Core.Models;

namespace ZenmeTor.App.ViewModels.Dialogs;

public sealed record FolderOption(Guid? Id, string Path)
{
    public override string ToString() => Path;
}

public sealed record ProtocolOption(ProtocolType Protocol, string Label, bool IsAvailable)
{
    public override string ToString() => Label;
}

public sealed record ColorOption(string? Hex, string Label)
{
    public override string ToString() => Label;
}

public sealed record CredentialOption(Guid? Id, string Label)
{
    public override string ToString() => Label;
}
