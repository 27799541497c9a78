/*
 * Code-behind for the FTP settings page; its one handler lets the user pick a folder and writes it
 * to the bound editor's LocalDirectory, doing nothing if no FtpSettingsEditor is bound.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ZenmeTor.Protocols.Ftp;

/// <summary>Settings page of FTP / FTPS hosts.</summary>
public partial class FtpSettingsView : UserControl
{
    public FtpSettingsView()
    {
        InitializeComponent();
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not FtpSettingsEditor editor)
        {
            return;
        }

        var dialog = new OpenFolderDialog { Title = "Dossier local à l'ouverture" };

        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            editor.LocalDirectory = dialog.FolderName;
        }
    }
}
