using System.Threading;
using System.Threading.Tasks;

namespace ZenmeTor.Core.Repositories;

/// <summary>Paramètres applicatifs clé/valeur (préférences d'affichage).</summary>
public interface IApplicationSettingsRepository
{
    /// <returns>
    /// La valeur associée, ou <c>null</c> si la clé est inconnue.
    /// </returns>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Keys are expected to come from SettingKeys.
    /// </summary>
    Task SetAsync(string key, string? value, CancellationToken cancellationToken = default);
}
