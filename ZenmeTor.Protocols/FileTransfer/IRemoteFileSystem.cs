namespace ZenmeTor.Protocols.FileTransfer;

/// <summary>Un élément d'un dossier distant.</summary>
/// <param name="Name">Nom de l'élément.</param>
/// <param name="FullPath">Chemin distant complet.</param>
/// <param name="IsDirectory">Vrai pour un dossier.</param>
/// <param name="Size">Taille en octets, −1 si inconnue.</param>
/// <param name="ModifiedLocal">Date de modification (heure locale), si connue.</param>
public sealed record RemoteEntry(string Name, string FullPath, bool IsDirectory, long Size, DateTime? ModifiedLocal);

/// <summary>Système de fichiers distant d'une session de transfert (SFTP, FTP, FTPS).</summary>
public interface IRemoteFileSystem
{
    /// <summary>Vrai si le transport est chiffré.</summary>
    bool IsEncrypted { get; }

    /// <summary>Dossier de départ de l'utilisateur sur le serveur.</summary>
    Task<string> GetHomeDirectoryAsync();

    /// <summary>Liste un dossier distant (sans « . » ni « .. »).</summary>
    Task<IReadOnlyList<RemoteEntry>> ListAsync(string path);

    /// <summary>Crée un dossier distant.</summary>
    Task CreateDirectoryAsync(string path);

    /// <summary>Renomme ou déplace un fichier ou un dossier distant.</summary>
    Task RenameAsync(string path, string newPath);

    /// <summary>Supprime un fichier distant.</summary>
    Task DeleteFileAsync(string path);

    /// <summary>Supprime un dossier distant et tout son contenu.</summary>
    Task DeleteDirectoryAsync(string path);

    /// <summary>Envoie un fichier local ; les dossiers distants manquants sont créés.</summary>
    Task UploadFileAsync(string localPath, string remotePath, IProgress<TransferProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>Télécharge un fichier distant vers un fichier local.</summary>
    Task DownloadFileAsync(string remotePath, string localPath, IProgress<TransferProgress> progress,
        CancellationToken cancellationToken);
}
