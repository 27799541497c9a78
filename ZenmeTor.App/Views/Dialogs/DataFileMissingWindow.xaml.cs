using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ZenmeTor.Infrastructure;

namespace ZenmeTor.App.Views.Dialogs;

/// <summary>
/// Proposé au démarrage lorsque le dossier de données configuré est introuvable (lecteur amovible
/// non branché, partage réseau hors ligne) ou ne contient pas le fichier <c>zenmetor.db</c> : il
/// évite que zenmeTor se crée silencieusement une base vide comme s'il s'agissait d'une première
/// utilisation.
/// </summary>
public partial class DataFileMissingWindow : Window
{
    private readonly AppPaths _paths;

    private DataFileMissingWindow(AppPaths paths)
    {
        _paths = paths;
        InitializeComponent();

        // Chooses the message: a missing folder suggests an unplugged or offline drive, while an
        // existing folder means only the file is absent.
        var folderMissing = !Directory.Exists(paths.DataDirectory);
        MessageText.Text = folderMissing
            ? "Le dossier de données configuré est introuvable (lecteur amovible ou réseau déconnecté ?). Reconnectez le lecteur puis relancez zenmeTor, ou choisissez une autre option :"
            : "Aucun fichier de données zenmeTor n'a été trouvé à l'emplacement attendu :";
        PathText.Text = paths.DatabasePath;

        Loaded += (_, _) => LocateButton.Focus();
    }

    /// <summary>Emplacement de données retenu ; <c>null</c> si l'utilisateur choisit d'arrêter l'application.</summary>
    public AppPaths? Result { get; private set; }

    /// <summary>Affiche la fenêtre et renvoie le choix de l'utilisateur.</summary>
    public static AppPaths? Prompt(AppPaths paths)
    {
        var window = new DataFileMissingWindow(paths);
        window.ShowDialog();
        return window.Result;
    }

    private void OnLocate(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Rechercher le fichier de données zenmeTor",
            Filter = "Données zenmeTor (zenmetor.db)|zenmetor.db;nexusremote.db|Base SQLite (*.db)|*.db",
            CheckFileExists = true,
            InitialDirectory = ExistingFolder(_paths.DataDirectory),
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var fileName = Path.GetFileName(dialog.FileName);
        // Only the folder is kept, so the file must have a name the data folder will be looked up
        // by; another name would leave the next start just as lost.
        if (!AppPaths.IsDatabaseFileName(fileName))
        {
            MessageBox.Show(this,
                "Le fichier de données doit s'appeler « zenmetor.db ». Renommez-le, puis sélectionnez-le à nouveau.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The dialog checked the file exists, so the directory part is non-null.
        Accept(Path.GetDirectoryName(dialog.FileName)!);
    }

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Dossier dans lequel créer le fichier de données",
            InitialDirectory = ExistingFolder(_paths.BootstrapDirectory ?? _paths.DataDirectory),
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var folder = dialog.FolderName;
        // An existing database is reused, never overwritten; the user only confirms that.
        if (AppPaths.ContainsDatabase(folder)
            && MessageBox.Show(this,
                "Ce dossier contient déjà un fichier de données zenmeTor. Il sera utilisé tel quel (rien n'est écrasé)." + Environment.NewLine + Environment.NewLine + "Continuer ?",
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
        {
            return;
        }

        Accept(folder);
    }

    private void Accept(string folder)
    {
        try
        {
            // Result is set only after the folder is applied and created, so a failure leaves the
            // dialog open and Result null.
            var chosen = _paths.UseDataDirectory(folder);
            chosen.EnsureCreated();
            Result = chosen;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            MessageBox.Show(this, "Impossible d'utiliser ce dossier :" + Environment.NewLine + ex.Message,
                Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Remonte l'arborescence jusqu'au premier dossier existant (ouvre le navigateur au bon endroit même s'il manque une sous-arborescence).</summary>
    private static string? ExistingFolder(string? folder)
    {
        // Climbs to the nearest existing parent; a path with no existing ancestor gives null,
        // which leaves the dialog at its default location.
        while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
        {
            folder = Path.GetDirectoryName(folder);
        }
        return string.IsNullOrEmpty(folder) ? null : folder;
    }
}
