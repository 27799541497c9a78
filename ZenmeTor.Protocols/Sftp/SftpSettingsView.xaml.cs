using System.Windows.Controls;

namespace ZenmeTor.Protocols.Sftp;

/// <summary>Vue de saisie des paramètres SFTP.</summary>
public partial class SftpSettingsView : UserControl
{
    /// <summary>Initialise la vue.</summary>
    public SftpSettingsView()
    {
        InitializeComponent();
    }
}
