namespace ZenmeTor.App.Services;

/// <summary>
/// Thème applicatif choisi par l'utilisateur. <see cref="System"/> suit le mode Clair/Sombre de
/// Windows, sans exiger que l'utilisateur le reconfigure à chaque démarrage.
/// </summary>
public enum AppTheme
{
    /// <summary>
    /// Follows the Windows light or dark mode instead of fixing one.
    /// </summary>
    System,
    Light,
    Dark
}

/// <summary>
/// Palette d'accentuation présentée dans les réglages. La palette Windows conserve l'accent choisi
/// dans les paramètres système.
/// </summary>
public enum AccentPalette
{
    /// <summary>
    /// Keeps the accent colour chosen in the Windows settings rather than a built-in palette.
    /// </summary>
    Windows,
    Ocean,
    Forest,
    Amethyst,
    Sunset,
    Raspberry,
    Graphite
}

public interface IThemeService
{
    AppTheme Current { get; }

    AccentPalette Palette { get; }

    /// <summary>
    /// Current reflects the theme last applied here.
    /// </summary>
    void Apply(AppTheme theme);

    void ApplyPalette(AccentPalette palette);
}
