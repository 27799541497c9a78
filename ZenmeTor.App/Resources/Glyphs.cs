using ZenmeTor.Core.Models;

namespace ZenmeTor.App.Resources;

/// <summary>
/// Glyphes Segoe Fluent Icons. Les chaînes sont séparées des XAML pour pouvoir être partagées
/// par le gabarit d'arbre, les boutons de barre d'état et les menus sans les dupliquer.
/// </summary>
public static class Glyphs
{
    public const string Add = "\uE710";
    public const string Delete = "\uE74D";
    public const string Edit = "\uE70F";
    public const string Copy = "\uE8C8";
    public const string Folder = "\uE8B7";
    public const string FolderOpen = "\uE838";
    public const string NewFolder = "\uE8F4";
    public const string Search = "\uE721";
    public const string Favorite = "\uE734";
    public const string FavoriteFilled = "\uE735";
    public const string Play = "\uE768";
    public const string Home = "\uE80F";
    public const string History = "\uE81C";
    public const string Close = "\uE711";
    public const string Panel = "\uE700";
    public const string Lock = "\uE72E";
    public const string Info = "\uE946";
    public const string Terminal = "\uE756";
    public const string Monitor = "\uE7F4";
    public const string Laptop = "\uE7F8";
    public const string Refresh = "\uE72C";
    public const string FullScreen = "\uE740";
    public const string Settings = "\uE713";
    public const string Import = "\uE8B5";
    public const string ExpandAll = "\uE70D";
    public const string CollapseAll = "\uE70E";

    /// <summary>
    /// Sftp takes the open-folder glyph; any protocol value not listed falls back to the info glyph
    /// instead of throwing.
    /// </summary>
    public static string ForProtocol(ProtocolType protocol) => protocol switch
    {
        ProtocolType.Rdp => Monitor,
        ProtocolType.Ssh => Terminal,
        ProtocolType.Sftp => FolderOpen,
        _ => Info
    };
}
