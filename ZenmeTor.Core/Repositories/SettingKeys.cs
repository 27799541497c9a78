/*
 * Dotted key names under the ui prefix, used with the application settings repository for display
 * preferences.
 */
namespace ZenmeTor.Core.Repositories;

/// <summary>Clés des paramètres applicatifs.</summary>
public static class SettingKeys
{
    public const string Theme = "ui.theme";

    public const string Palette = "ui.palette";

    public const string Language = "ui.language";

    public const string ExplorerWidth = "ui.explorer.width";

    public const string WindowPlacement = "ui.window";
}
