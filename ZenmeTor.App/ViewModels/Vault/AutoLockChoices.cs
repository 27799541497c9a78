using ZenmeTor.App.Services;

namespace ZenmeTor.App.ViewModels.Vault;

/// <summary>Opciones del auto-bloqueo: el tiempo de inactividad con el que el cofre se cierra por su cuenta.</summary>
public static class AutoLockChoices
{
    /// <summary>Las duraciones ofrecidas, en minutos; la última, <c>0</c>, es «nunca se bloquea».</summary>
    private static readonly int[] Minutes = [5, 15, 30, 60, 120, 240, 480, 720, 0];

    /// <summary>Construye las opciones con sus rótulos ya localizados.</summary>
    public static IReadOnlyList<AutoLockOption> Build(ILocalizer localizer)
    {
        // Fails fast here instead of letting a null localizer surface later inside the label
        // lambda.
        ArgumentNullException.ThrowIfNull(localizer);
        return [.. Minutes.Select(m => new AutoLockOption(m, Label(m, localizer)))];
    }

    /// <summary>La opción cuyo valor coincide; si no la hay, la más cercana de las que bloquean o, en último caso, la primera.</summary>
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

    /// <summary>Rótulo de una duración: «Nunca», «1 hora» o «N minutos»/«N horas».</summary>
    private static string Label(int minutes, ILocalizer localizer) => minutes switch
    {
        0 => localizer["Vault.AutoLock.Never"],
        60 => localizer["Vault.AutoLock.OneHour"],
        < 60 => localizer.Format("Vault.AutoLock.Minutes", minutes),
        _ => localizer.Format("Vault.AutoLock.Hours", minutes / 60)
    };
}

/// <summary>Una duración del auto-bloqueo, en minutos, con su rótulo ya localizado.</summary>
public sealed record AutoLockOption(int Minutes, string Label)
{
    /// <summary>
    /// Lets a combo box show the label without a template.
    /// </summary>
    public override string ToString() => Label;
}
