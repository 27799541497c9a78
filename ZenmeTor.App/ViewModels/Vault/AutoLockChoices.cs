using ZenmeTor.App.Services;

namespace ZenmeTor.App.ViewModels.Vault;

/// <summary>Auto-lock choices: the idle time after which the vault locks by itself.</summary>
public static class AutoLockChoices
{
    /// <summary>The durations offered, in minutes; the last, <c>0</c>, means "never locks".</summary>
    private static readonly int[] Minutes = [5, 15, 30, 60, 120, 240, 480, 720, 0];

    /// <summary>Builds the choices with their labels already localized.</summary>
    public static IReadOnlyList<AutoLockOption> Build(ILocalizer localizer)
    {
        // Fails fast here instead of letting a null localizer surface later inside the label
        // lambda.
        ArgumentNullException.ThrowIfNull(localizer);
        return [.. Minutes.Select(m => new AutoLockOption(m, Label(m, localizer)))];
    }

    /// <summary>The choice whose value matches; failing that, the nearest of those that lock or, as a last resort, the first.</summary>
    public static AutoLockOption Select(IReadOnlyList<AutoLockOption> options, int minutes)
    {
        // An exact match wins, including 0 ("never").
        AutoLockOption? exact = options.FirstOrDefault(o => o.Minutes == minutes);
        // Only locking durations are candidates for the nearest match, so an unknown value never
        // falls back to "never". On a tie, MinBy keeps the first in list order: 45 is 15 away from
        // both 30 and 60, so it yields 30.
        return exact ?? options.Where(o => o.Minutes > 0)
                               .MinBy(o => Math.Abs(o.Minutes - minutes)) ?? options[0];
    }

    /// <summary>Label of a duration: "Never", "1 hour" or "N minutes"/"N hours".</summary>
    private static string Label(int minutes, ILocalizer localizer) => minutes switch
    {
        0 => localizer["Vault.AutoLock.Never"],
        60 => localizer["Vault.AutoLock.OneHour"],
        < 60 => localizer.Format("Vault.AutoLock.Minutes", minutes),
        _ => localizer.Format("Vault.AutoLock.Hours", minutes / 60)
    };
}

/// <summary>An auto-lock duration, in minutes, with its label already localized.</summary>
public sealed record AutoLockOption(int Minutes, string Label)
{
    /// <summary>
    /// Lets a combo box show the label without a template.
    /// </summary>
    public override string ToString() => Label;
}
