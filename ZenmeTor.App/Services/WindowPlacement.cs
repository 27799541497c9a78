using System.Globalization;
using System.Text.Json;
using System.Windows;

namespace ZenmeTor.App.Services;

/// <summary>
/// Position et état d'une fenêtre secondaire. Pensé pour survivre à un changement d'écran :
/// la fenêtre est rattrapée dans le poste virtuel plutôt que réapparaître hors écran.
/// </summary>
public sealed record WindowPlacement(
    double Left, double Top, double Width, double Height, bool Maximized)
{
    /// <summary>
    /// Minimum width and height, in device-independent units, that must stay inside the virtual
    /// screen for a saved position to be kept.
    /// </summary>
    private const double MinimumVisible = 80;

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Returns null for empty text, malformed JSON, a non-positive size or a non-finite position,
    /// so callers fall back to a default placement.
    /// </summary>
    public static WindowPlacement? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var value = JsonSerializer.Deserialize<WindowPlacement>(json);
            return value is not null && value.Width > 0 && value.Height > 0
                   && double.IsFinite(value.Left) && double.IsFinite(value.Top)
                ? value
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Size is clamped between the minimum and the virtual screen; if the minimum is larger than
    /// the screen, the minimum wins.
    /// </summary>
    public WindowPlacement FitTo(Rect virtualScreen, Rect workArea, double minWidth, double minHeight)
    {
        var width = Math.Clamp(Width, minWidth, Math.Max(minWidth, virtualScreen.Width));
        var height = Math.Clamp(Height, minHeight, Math.Max(minHeight, virtualScreen.Height));

        // Figée à un écran débranché : une fenêtre trop peu visible dans le poste virtuel, ou dont
        // le titre dépasse en haut, est récupérée sur le poste de travail principal.
        var visible = new Rect(Left, Top, width, height);
        // Intersect leaves the rect empty when the saved window lies wholly on a monitor that is
        // gone.
        visible.Intersect(virtualScreen);
        // A title bar above the virtual screen's top cannot be grabbed, so that case recentres
        // too, even when enough of the window shows.
        if (visible.IsEmpty || visible.Width < MinimumVisible || visible.Height < MinimumVisible
            || Top < virtualScreen.Top)
        {
            // Centres on the work area after shrinking to fit: a 1200×900 window in a 1920×1040
            // area at 0,0 lands at 360,70.
            return this with
            {
                Width = Math.Min(width, workArea.Width),
                Height = Math.Min(height, workArea.Height),
                Left = workArea.Left + Math.Max(0, (workArea.Width - Math.Min(width, workArea.Width)) / 2),
                Top = workArea.Top + Math.Max(0, (workArea.Height - Math.Min(height, workArea.Height)) / 2)
            };
        }

        // Keeps the saved position and Maximized flag; only the size is clamped.
        return this with { Width = width, Height = height };
    }

    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"{Left},{Top} {Width}×{Height}{(Maximized ? " (agrandie)" : string.Empty)}");
}
