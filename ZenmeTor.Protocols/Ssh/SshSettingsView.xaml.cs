/*
 * Code-behind for the SSH settings view. Its browse handler opens a file picker and writes the
 * chosen path into the bound editor's PrivateKeyPath, which Build later trims.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ZenmeTor.Protocols.Ssh;

/// <summary>Vue de saisie des paramètres SSH (clé privée, tunnels).</summary>
public partial class SshSettingsView : UserControl
{
    /// <summary>Initialise la vue.</summary>
    public SshSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>Ouvre un sélecteur de fichier pour la clé privée.</summary>
    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the view is bound to an SshSettingsEditor.
        if (DataContext is not SshSettingsEditor editor)
        {
            return;
        }

        // Starts in the user's .ssh folder when it exists; otherwise InitialDirectory is left
        // empty and the dialog picks its own starting folder.
        var sshDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        var dialog = new OpenFileDialog
        {
            Title = "Choisir une clé privée SSH",
            Filter = "Clés privées (*.pem;*.key;*.ppk;id_*)|*.pem;*.key;*.ppk;id_*|Tous les fichiers (*.*)|*.*",
            InitialDirectory = Directory.Exists(sshDirectory) ? sshDirectory : string.Empty,
            CheckFileExists = true,
        };
        // ShowDialog returns bool?, so only an explicit true, meaning a file was chosen, updates
        // the path; cancelling leaves it unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            editor.PrivateKeyPath = dialog.FileName;
        }
    }
}
