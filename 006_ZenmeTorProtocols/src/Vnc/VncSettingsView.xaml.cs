using System.Windows.Controls;

namespace ZenmeTor.Protocols.Vnc;

/// <summary>Vue de saisie des paramètres VNC.</summary>
public partial class VncSettingsView : UserControl
{
    /// <summary>Initialise la vue.</summary>
    public VncSettingsView()
    {
        InitializeComponent();
    }
}
