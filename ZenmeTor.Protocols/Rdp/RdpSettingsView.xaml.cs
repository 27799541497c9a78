using System.Windows.Controls;

namespace ZenmeTor.Protocols.Rdp;

/// <summary>
/// Formulaire dédié au protocole RDP.
/// </summary>
public partial class RdpSettingsView : UserControl
{
    /// <summary>
    /// The RDP form's layout is declared in the XAML file; this constructor only loads it.
    /// </summary>
    public RdpSettingsView()
    {
        InitializeComponent();
    }
}
