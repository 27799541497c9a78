using System.Windows;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Protocols.Views;

/// <summary>Fabrique la vue affichée dans l'onglet d'une session d'un protocole.</summary>
public interface ISessionViewFactory
{
    /// <summary>Protocole dont la fabrique crée les vues.</summary>
    ProtocolType Protocol { get; }

    /// <summary>Crée la vue de la session.</summary>
    FrameworkElement CreateView(IConnectionSession session);
}
