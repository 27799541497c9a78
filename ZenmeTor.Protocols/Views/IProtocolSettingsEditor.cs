using System.Windows;

namespace ZenmeTor.Protocols.Views;

/// <summary>Éditeur des paramètres propres à un protocole, affiché dans l'éditeur de connexion.</summary>
public interface IProtocolSettingsEditor
{
    /// <summary>Vue de saisie des paramètres.</summary>
    FrameworkElement View { get; }

    /// <summary>Erreurs de saisie ; vide si les paramètres sont valides.</summary>
    IReadOnlyList<string> Validate();

    /// <summary>Paramètres saisis, sérialisés en JSON.</summary>
    string Serialize();
}
