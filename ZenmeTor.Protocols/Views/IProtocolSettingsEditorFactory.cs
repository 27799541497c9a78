using ZenmeTor.Core.Models;

namespace ZenmeTor.Protocols.Views;

/// <summary>Fabrique l'éditeur des paramètres d'un protocole.</summary>
public interface IProtocolSettingsEditorFactory
{
    /// <summary>Protocole dont la fabrique crée les éditeurs.</summary>
    ProtocolType Protocol { get; }

    /// <summary>Crée l'éditeur pré-rempli depuis les paramètres enregistrés (null : valeurs par défaut).</summary>
    IProtocolSettingsEditor Create(string? settingsJson);
}
