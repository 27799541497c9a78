using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ZenmeTor.App.Services;

/// <summary>
/// Gestion du thème d'interface : <see cref="Apply"/> affecte le
/// <see cref="System.Windows.Application.ThemeMode"/>, puis le dictionnaire de palette
/// d'accent est reconstruit.
/// </summary>
public sealed class ThemeService : IThemeService
{
    public static readonly IReadOnlyDictionary<AccentPalette, Color> PaletteColors = new Dictionary<AccentPalette, Color>
    {
        [AccentPalette.Ocean] = Color.FromRgb(0, 103, 192),
        [AccentPalette.Forest] = Color.FromRgb(16, 124, 65),
        [AccentPalette.Amethyst] = Color.FromRgb(123, 63, 212),
        [AccentPalette.Sunset] = Color.FromRgb(217, 72, 15),
        [AccentPalette.Raspberry] = Color.FromRgb(194, 24, 91),
        [AccentPalette.Graphite] = Color.FromRgb(74, 85, 104),
    };

    private ResourceDictionary? _paletteDictionary;

    public AppTheme Current { get; private set; }

    /// <summary>Couleur d'accent appliquée.</summary>
    public AccentPalette Palette { get; private set; }

    public void Apply(AppTheme theme)
    {
        var app = Application.Current ?? throw new InvalidOperationException("Application non initialisée.");
        // Any value other than Light or Dark follows the system setting.
        app.ThemeMode = theme switch
        {
            AppTheme.Light => System.Windows.ThemeMode.Light,
            AppTheme.Dark => System.Windows.ThemeMode.Dark,
            _ => System.Windows.ThemeMode.System,
        };

        Current = theme;
        // The palette depends on the theme's text colour, so it is rebuilt after ThemeMode
        // changes.
        RefreshPalette();
    }

    public void ApplyPalette(AccentPalette palette)
    {
        // Unknown enum values fall back to Windows, which has no entry in PaletteColors, so the
        // system accent is kept.
        Palette = Enum.IsDefined(palette) ? palette : AccentPalette.Windows;
        RefreshPalette();
    }

    /// <summary>Couleur assombrie (<paramref name="amount"/> négatif) ou éclaircie,
    /// mélange linéaire vers le noir/blanc.</summary>
    internal static Color Shade(Color color, double amount)
    {
        // Example: R 0 with amount 0.25 gives 0 + 255 × 0.25 ≈ 64; R 192 with amount -0.25 gives
        // 192 - 48 = 144. Amounts are expected to stay within [-1, 1], otherwise the byte cast
        // wraps.
        var target = amount >= 0 ? 255d : 0d;
        var factor = Math.Abs(amount);
        return Color.FromRgb(
            (byte)Math.Round(color.R + ((target - color.R) * factor)),
            (byte)Math.Round(color.G + ((target - color.G) * factor)),
            (byte)Math.Round(color.B + ((target - color.B) * factor)));
    }

    /// <summary>Ressources d'accent dérivées d'une couleur de base — pur, sans état (testable hors UI).</summary>
    internal static ResourceDictionary BuildPaletteDictionary(Color? baseColor, bool dark, Color effectiveAccent)
    {
        var dictionary = new ResourceDictionary();
        if (baseColor is { } accent)
        {
            Color Light(int n) => Shade(accent, n switch { 1 => 0.25, 2 => 0.45, _ => 0.65 });
            Color Dark(int n) => Shade(accent, n switch { 1 => -0.25, 2 => -0.45, _ => -0.6 });

            // Variantes claires et sombres de l'accent.
            dictionary["SystemAccentColor"] = accent;
            for (var i = 1; i <= 3; i++)
            {
                dictionary[$"SystemAccentColorLight{i}"] = Light(i);
                dictionary[$"SystemAccentColorDark{i}"] = Dark(i);
            }

            // Paires dérivées selon le thème clair/sombre.
            var bgFill = dark ? Light(2) : Dark(1);
            var textPrimary = dark ? Light(3) : Dark(2);
            var textSecondary = dark ? Light(3) : Dark(3);
            Brush(dictionary, "AccentFillColorDefaultBrush", bgFill);
            Brush(dictionary, "AccentFillColorSecondaryBrush", WithAlpha(bgFill, 230));   // opacité 0,9
            Brush(dictionary, "AccentFillColorTertiaryBrush", WithAlpha(bgFill, 204));    // opacité 0,8
            Brush(dictionary, "AccentButtonBackground", bgFill);
            Brush(dictionary, "AccentButtonBackgroundPointerOver", WithAlpha(bgFill, 230));
            Brush(dictionary, "AccentButtonBackgroundPressed", WithAlpha(bgFill, 204));
            Brush(dictionary, "AccentFillColorSelectedTextBackgroundBrush", accent);
            Brush(dictionary, "AccentTextFillColorPrimaryBrush", textPrimary);
            Brush(dictionary, "AccentTextFillColorSecondaryBrush", textSecondary);
            Brush(dictionary, "AccentTextFillColorTertiaryBrush", bgFill);

            // With a chosen palette, the header, hero and stripe brushes below use the
            // theme-adjusted fill rather than the accent passed in.
            effectiveAccent = bgFill;

            // Surfaces neutres tintées par l'accent (états survol/sélection, séparateurs,
            // cartes) — plus denses en sombre qu'en clair.
            var subtle = WithAlpha(accent, (byte)(dark ? 42 : 26));
            var subtleStrong = WithAlpha(accent, (byte)(dark ? 58 : 40));
            Brush(dictionary, "SubtleFillColorSecondaryBrush", subtle);
            Brush(dictionary, "SubtleFillColorTertiaryBrush", subtleStrong);
            Brush(dictionary, "MenuBarItemBackgroundPointerOver", subtle);
            Brush(dictionary, "MenuBarItemBackgroundMousePointer", subtle);
            Brush(dictionary, "MenuBarItemBackgroundSelected", subtleStrong);
            Brush(dictionary, "TreeViewItemBackgroundPointerOver", subtle);
            Brush(dictionary, "TreeViewItemBackgroundSelected", subtleStrong);
            Brush(dictionary, "ListViewItemBackgroundPointerOver", subtle);
            Brush(dictionary, "ComboBoxItemBackgroundSelected", subtleStrong);
            Brush(dictionary, "DividerStrokeColorDefaultBrush", WithAlpha(accent, (byte)(dark ? 80 : 56)));
            Brush(dictionary, "CardStrokeColorDefaultBrush", WithAlpha(accent, (byte)(dark ? 72 : 48)));
            Brush(dictionary, "LayerFillColorDefaultBrush",
                dark ? WithAlpha(Mix(Color.FromRgb(58, 58, 58), accent, 0.22), 140)
                     : WithAlpha(Mix(Colors.White, accent, 0.10), 208));
            Brush(dictionary, "CardBackgroundFillColorDefaultBrush",
                dark ? WithAlpha(Mix(Colors.White, accent, 0.35), 18)
                     : WithAlpha(Mix(Colors.White, accent, 0.06), 230));
        }

        // Bandeau d'en-tête : dégradé teinté par l'accent, plus marqué avec une palette choisie.
        var hasPalette = baseColor.HasValue;
        // Stronger tint when a palette is chosen; without one, the current Windows accent is
        // tinted lightly.
        var headerAlpha = hasPalette
            ? (byte)(dark ? 85 : 56)
            : (byte)(dark ? 38 : 20);
        var headerAlphaSoft = hasPalette
            ? (byte)(dark ? 34 : 18)
            : (byte)8;
        GradientBrush(dictionary, "HeaderTintBrush",
            WithAlpha(effectiveAccent, headerAlpha), WithAlpha(effectiveAccent, headerAlphaSoft));

        // Bandeau héros de l'accueil : dégradé diagonal vers une variante éclaircie de l'accent.
        GradientBrush(dictionary, "HeroBrush",
            WithAlpha(effectiveAccent, (byte)(dark ? 85 : 56)),
            WithAlpha(Shade(effectiveAccent, 0.4), (byte)(dark ? 24 : 16)));

        // Barre d'accent : l'accent actif.
        Brush(dictionary, "AccentStripeBrush", effectiveAccent);

        return dictionary;
    }

    /// <summary>Mélange linéaire <paramref name="a"/> → <paramref name="b"/> de facteur <paramref name="t"/>,
    /// alpha de <paramref name="a"/> conservé — pur (testable hors UI).</summary>
    internal static Color Mix(Color a, Color b, double t)
        => Color.FromArgb(
            a.A,
            (byte)Math.Round(a.R + ((b.R - a.R) * t)),
            (byte)Math.Round(a.G + ((b.G - a.G) * t)),
            (byte)Math.Round(a.B + ((b.B - a.B) * t)));

    private static void GradientBrush(ResourceDictionary dictionary, string key, Color from, Color to)
    {
        var brush = new LinearGradientBrush(from, to, new Point(0, 0), new Point(1, 1));
        brush.Freeze();
        dictionary[key] = brush;
    }

    /// <summary>
    /// Reconstruit le dictionnaire de palette à partir de la palette choisie et de la
    /// luminosité du thème courant, puis le fusionne dans les ressources de l'application.
    /// </summary>
    private void RefreshPalette()
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        var dictionaries = app.Resources.MergedDictionaries;
        // The previous palette is removed before the new one is built, so TryFindResource below
        // reads the theme's own brushes and not the last palette's.
        if (_paletteDictionary is not null)
        {
            dictionaries.Remove(_paletteDictionary);
        }

        // Thème sombre si le texte principal est clair.
        var dark = app.TryFindResource("TextFillColorPrimaryBrush") is SolidColorBrush text
            && Luminance(text.Color) > 0.5;
        // Falls back to the Ocean colour when the theme provides no accent brush.
        var effectiveAccent = app.TryFindResource("AccentFillColorDefaultBrush") is SolidColorBrush accentBrush
            ? accentBrush.Color
            : PaletteColors[AccentPalette.Ocean];

        var baseColor = PaletteColors.TryGetValue(Palette, out var color) ? color : (Color?)null;
        _paletteDictionary = BuildPaletteDictionary(baseColor, dark, effectiveAccent);

        // Runs before the palette is merged, so keys the palette already defines are skipped and
        // keep the palette's values.
        if (baseColor is { } accent)
        {
            // Pinceaux statiques dérivés de l'accent Windows : recolorés vers l'accent choisi.
            RecolorAccentDerivedBrushes(app, dictionaries, accent, _paletteDictionary);
        }

        // Added last so its keys take precedence over earlier merged dictionaries.
        dictionaries.Add(_paletteDictionary);
        ListenToSystemChanges();
    }

    /// <summary>
    /// Parcourt les dictionnaires fusionnés et recopie dans <paramref name="target"/> les
    /// ressources dont la couleur correspond à une variante de l'accent Windows, recolorées
    /// vers la variante équivalente de <paramref name="palette"/> ; les surfaces neutres sont
    /// légèrement teintées. Les clés déjà présentes dans <paramref name="target"/> sont ignorées.
    /// </summary>
    private static void RecolorAccentDerivedBrushes(Application application, IEnumerable<ResourceDictionary> dictionaries, Color palette, ResourceDictionary target)
    {
        // Keys are stored opaque so system colours match whatever the alpha; if two system shades
        // are equal, TryAdd keeps the first.
        var shades = new Dictionary<Color, Color>();
        void Add(Color system, double amount)
            => shades.TryAdd(Color.FromRgb(system.R, system.G, system.B), amount == 0 ? palette : Shade(palette, amount));
        Add(SystemColors.AccentColor, 0);
        Add(SystemColors.AccentColorLight1, 0.25);
        Add(SystemColors.AccentColorLight2, 0.45);
        Add(SystemColors.AccentColorLight3, 0.65);
        Add(SystemColors.AccentColorDark1, -0.25);
        Add(SystemColors.AccentColorDark2, -0.45);
        Add(SystemColors.AccentColorDark3, -0.6);
        if (shades.Count == 0)
        {
            return;
        }

        static bool Mapped(Dictionary<Color, Color> shades, Color c, out Color mapped)
        {
            if (shades.TryGetValue(Color.FromRgb(c.R, c.G, c.B), out var m))
            {
                mapped = Color.FromArgb(c.A, m.R, m.G, m.B);
                return true;
            }

            mapped = c;
            return false;
        }

        foreach (var dictionary in Flatten(dictionaries))
        {
            foreach (var key in dictionary.Keys.OfType<string>())
            {
                if (target.Contains(key))
                {
                    continue;
                }

                switch (dictionary[key])
                {
                    case SolidColorBrush brush:
                        // Surfaces neutres : légère teinte de l'accent, plus marquée sur fond sombre.
                        if (IsNeutralSurface(key, brush.Color))
                        {
                            // Dark surfaces get 12% of the accent and light ones 7%; break ends
                            // the switch case, so the key is not mapped again below.
                            var surface = new SolidColorBrush(Mix(brush.Color, palette, Luminance(brush.Color) > 0.5 ? 0.07 : 0.12));
                            surface.Freeze();
                            target[key] = surface;
                            break;
                        }

                        if (!Mapped(shades, brush.Color, out var color))
                        {
                            // continue moves on to the next key, leaving the theme brush in
                            // effect.
                            continue;
                        }

                        // Opacity is copied because the new brush is a fresh object.
                        var recolored = new SolidColorBrush(color) { Opacity = brush.Opacity };
                        recolored.Freeze();
                        target[key] = recolored;
                        break;
                    // Gradients are cloned before editing because theme brushes may be frozen;
                    // only stops that match an accent shade are replaced.
                    case GradientBrush gradient when gradient.GradientStops.Any(s => Mapped(shades, s.Color, out _)):
                        var brushClone = gradient.CloneCurrentValue();
                        foreach (var stop in brushClone.GradientStops)
                        {
                            if (Mapped(shades, stop.Color, out var stopColor))
                            {
                                stop.Color = stopColor;
                            }
                        }

                        brushClone.Freeze();
                        target[key] = brushClone;
                        break;
                    case Color c when Mapped(shades, c, out var colorMapped):
                        target[key] = colorMapped;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Surface de fond neutre : couleur opaque quasi grise, clé de fond qui n'est ni un
    /// premier plan, ni une variante d'accent, ni un curseur, ni un champ de saisie, ni un état focus.
    /// </summary>
    private static bool IsNeutralSurface(string key, Color c)
        => c.A == 255
            && Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) <= 6
            && (key.Contains("Background", StringComparison.Ordinal)
                || key.StartsWith("SolidBackgroundFillColor", StringComparison.Ordinal)
                || key.StartsWith("LayerOnMicaBaseAlt", StringComparison.Ordinal))
            && !key.Contains("Foreground", StringComparison.Ordinal)
            && !key.Contains("ColorDark", StringComparison.Ordinal)
            && !key.Contains("ColorLight", StringComparison.Ordinal)
            && !key.Contains("Thumb", StringComparison.Ordinal)
            && !key.Contains("TextControl", StringComparison.Ordinal)
            && !key.Contains("Focused", StringComparison.Ordinal);

    private static IEnumerable<ResourceDictionary> Flatten(IEnumerable<ResourceDictionary> dictionaries)
    {
        // The list is copied before iterating, so the merged dictionaries can be changed while the
        // results are being consumed lazily.
        foreach (var dictionary in dictionaries.ToList())
        {
            yield return dictionary;
            foreach (var nested in Flatten(dictionary.MergedDictionaries))
            {
                yield return nested;
            }
        }
    }

    /// <summary>Une seule souscription, à la première application de palette.</summary>
    private bool _listening;

    private void ListenToSystemChanges()
    {
        // Keeps the handler from being subscribed again on every refresh, since the handler is
        // never detached.
        if (_listening)
        {
            return;
        }

        _listening = true;

        // Changement de couleurs ou de style visuel du système : palette recalculée.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category is UserPreferenceCategory.Color or UserPreferenceCategory.General or UserPreferenceCategory.VisualStyle)
            {
                // Deferred to idle on the UI thread because SystemEvents is raised on another
                // thread, and the new system accent resources need to be in place before the
                // refresh.
                Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshPalette), DispatcherPriority.ApplicationIdle);
            }
        };
    }

    private static void Brush(ResourceDictionary dictionary, string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        dictionary[key] = brush;
    }

    private static Color WithAlpha(Color color, byte alpha)
        => Color.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>
    /// Rec. 709 relative luminance from 0 to 1; black gives 0 and white gives 1. Values above 0.5
    /// are treated as light.
    /// </summary>
    private static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255d;
}
