using System.Windows;
using System.Windows.Controls;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// Vue d'une session dont la fenêtre Bureau à distance native est détachée de
/// l'onglet (<see cref="RdpExternalSession"/>) : indique où elle se trouve et,
/// si nécessaire, permet de la ramener au premier plan.
/// </summary>
internal sealed class RdpExternalView : UserControl
{
    /// <summary>
    /// The session's window lives outside the tab; this view only offers a way to bring it back to
    /// the foreground.
    /// </summary>
    public RdpExternalView(RdpExternalSession session)
    {
        var button = new Button
        {
            Content = "Afficher la fenêtre Bureau à distance",
            Padding = new Thickness(14, 6, 14, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // Each click calls Activate again, so the window can be brought forward as many times as
        // needed.
        button.Click += (_, _) => session.Activate();

        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 520,
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Cette connexion s'exécute dans le client Bureau à distance de Windows "
                   + "(mode compatibilité : multi-écrans ou fonctions non disponibles dans l'onglet intégré).",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });
        panel.Children.Add(button);

        Content = panel;
    }
}
