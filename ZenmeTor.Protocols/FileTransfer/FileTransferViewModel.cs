/*
 * Drives a two-pane file transfer screen. The local pane reads the disk directly and the remote
 * pane lists through IRemoteFileSystem; selections pushed by the view enable or disable the
 * upload, download, rename and delete commands. Uploads and downloads are expanded into one
 * TransferItem per file, recursing into folders, and the user is asked before existing files are
 * replaced. The jobs are then queued in Transfers and run concurrently under a semaphore that caps
 * how many run at once. The remote pane is loaded only after Attach, at once if the session is
 * connected or on a later reconnection; Dispose unsubscribes from the session and cancels
 * unfinished transfers.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenmeTor.Core.Sessions;
using Microsoft.Extensions.Logging;

namespace ZenmeTor.Protocols.FileTransfer;

/// <summary>
/// ViewModel du transfert de fichiers : panneaux local et distant, commandes et file d'attente.
/// </summary>
public sealed partial class FileTransferViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Remote backend used for listings, creating, renaming and deleting entries, and for the byte
    /// copies done by RunTransferAsync.
    /// </summary>
    private readonly IRemoteFileSystem _remote;
    private readonly IConnectionSession _session;
    private readonly ILogger _logger;
    /// <summary>
    /// Counting semaphore that each RunTransferAsync waits on, so extra jobs stay queued. The
    /// constructor clamps the parallel count: 0 gives 1 slot, 20 gives 8.
    /// </summary>
    private readonly SemaphoreSlim _transferSlots;
    /// <summary>
    /// Read only by Attach, which falls back to DefaultLocalFolder when this value is blank or the
    /// folder no longer exists.
    /// </summary>
    private readonly string _initialLocal;
    /// <summary>
    /// Stays null until Attach. Every prompt goes through ?., so before Attach a new folder or
    /// rename is abandoned, a delete is refused, and conflicting transfer jobs are dropped.
    /// </summary>
    private IFileTransferInteraction? _interaction;
    /// <summary>
    /// Number of jobs currently holding a semaphore slot, changed with Interlocked because jobs
    /// finish concurrently; RunTransfersAsync reads it to decide whether to refresh the panes.
    /// </summary>
    private int _runningTransfers;
    /// <summary>
    /// Set once the home directory has been fetched, so later reconnections refresh the current
    /// remote folder instead of jumping back home.
    /// </summary>
    private bool _remoteInitialized;

    public FileTransferViewModel(
        IRemoteFileSystem remote,
        IConnectionSession session,
        int maxParallel,
        string initialLocalDirectory,
        ILogger logger)
    {
        _remote = remote;
        _session = session;
        _logger = logger;
        // Entre 1 et 8 transferts simultanés.
        _transferSlots = new SemaphoreSlim(Math.Clamp(maxParallel, 1, 8));
        _initialLocal = initialLocalDirectory;
        // Empty strings keep these generated properties non-null until the first navigation; an
        // empty LocalPath means the drive list, and an empty RemotePath means nothing has been
        // listed yet.
        LocalPath = string.Empty;
        RemotePath = string.Empty;
        StatusText = string.Empty;

        // Removed again in Dispose; until then the session keeps a reference to this view model
        // through the handler.
        _session.StateChanged += OnSessionStateChanged;
    }

    /// <summary>Indique si le transport distant est chiffré.</summary>
    public bool IsEncrypted => _remote.IsEncrypted;

    /// <summary>Panneau local (multi-sélection).</summary>
    public ObservableCollection<FileEntry> LocalItems { get; } = [];

    /// <summary>Panneau distant (multi-sélection).</summary>
    public ObservableCollection<FileEntry> RemoteItems { get; } = [];

    /// <summary>File d'attente des transferts.</summary>
    public ObservableCollection<TransferItem> Transfers { get; } = [];

    [ObservableProperty]
    public partial string LocalPath { get; set; }

    [ObservableProperty]
    public partial string RemotePath { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; private set; }

    /// <summary>
    /// Set while a remote listing or remote operation is in progress.
    /// </summary>
    [ObservableProperty]
    public partial bool IsRemoteBusy { get; private set; }

    /// <summary>Rattache la boîte de dialogue et lance l'initialisation des panneaux.</summary>
    public void Attach(IFileTransferInteraction interaction)
    {
        // Setting this also enables OnSessionStateChanged to initialize the remote pane after a
        // later reconnection.
        _interaction = interaction;

        // For example, an empty start path or a deleted folder opens Downloads, or Documents if
        // that is missing.
        var local = string.IsNullOrWhiteSpace(_initialLocal) || !Directory.Exists(_initialLocal)
            ? DefaultLocalFolder()
            : _initialLocal;
        NavigateLocal(local);

        if (_session.State == SessionState.Connected)
        {
            // Not awaited; InitializeRemoteAsync reports its own errors in StatusText, so no
            // exception escapes this call except cancellation.
            _ = InitializeRemoteAsync();
        }
    }

    private IReadOnlyList<FileEntry> _localSelection = Array.Empty<FileEntry>();
    private IReadOnlyList<FileEntry> _remoteSelection = Array.Empty<FileEntry>();

    /// <summary>La vue met à jour la sélection (synchronisée en un bloc).</summary>
    public void SetLocalSelection(IEnumerable<FileEntry> items)
    {
        // The spread copies the items into a new collection, so later changes in the view's own
        // collection do not affect the commands.
        _localSelection = [.. items];
        UploadCommand.NotifyCanExecuteChanged();
    }

    /// <summary>La vue met à jour la sélection (synchronisée en un bloc).</summary>
    public void SetRemoteSelection(IEnumerable<FileEntry> items)
    {
        // Download, rename and delete all depend on the remote selection, so all three re-evaluate
        // their CanExecute.
        _remoteSelection = [.. items];
        DownloadCommand.NotifyCanExecuteChanged();
        RemoteRenameCommand.NotifyCanExecuteChanged();
        RemoteDeleteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Liste un dossier local. Chaîne vide : racine (les disques sous Windows).</summary>
    public void NavigateLocal(string path)
    {
        try
        {
            // Cleared before enumeration, so a failure part way through leaves the pane partly
            // filled while LocalPath keeps its previous value.
            LocalItems.Clear();

            if (string.IsNullOrEmpty(path))
            {
                // Drives that are not ready, such as an empty card reader, are skipped because
                // reading their VolumeLabel throws.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                {
                    LocalItems.Add(new FileEntry
                    {
                        Name = $"{drive.Name.TrimEnd('\\')} {drive.VolumeLabel}".Trim(),
                        FullPath = drive.RootDirectory.FullName,
                        IsDirectory = true,
                        IsDrive = true,
                    });
                }

                LocalPath = string.Empty;
            }
            else
            {
                var directory = new DirectoryInfo(path);
                // Hidden entries are excluded; folders are listed before files, each group sorted
                // case-insensitively in the current culture.
                foreach (var sub in directory.EnumerateDirectories()
                             .Where(d => !d.Attributes.HasFlag(FileAttributes.Hidden))
                             .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    LocalItems.Add(new FileEntry
                    {
                        Name = sub.Name,
                        FullPath = sub.FullName,
                        IsDirectory = true,
                        Modified = sub.LastWriteTime,
                    });
                }

                foreach (var file in directory.EnumerateFiles()
                             .Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden))
                             .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    LocalItems.Add(new FileEntry
                    {
                        Name = file.Name,
                        FullPath = file.FullName,
                        Size = file.Length,
                        Modified = file.LastWriteTime,
                    });
                }

                // FullName makes a relative input path absolute before it becomes the current
                // folder.
                LocalPath = directory.FullName;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            StatusText = $"Dossier local inaccessible : {ex.Message}";
        }
    }

    /// <summary>Double-clic local : entre dans le dossier ; les fichiers restent un choix d'envoi explicite.</summary>
    public void OpenLocal(FileEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.IsDirectory)
        {
            NavigateLocal(entry.FullPath);
        }
    }

    /// <summary>Remonte d'un niveau dans le dossier local.</summary>
    [RelayCommand]
    private void LocalUp()
    {
        // At a drive root GetParent returns null, so going up from "C:\" shows the drive list;
        // from the drive list it stays there.
        var parent = string.IsNullOrEmpty(LocalPath)
            ? string.Empty
            : (Directory.GetParent(LocalPath)?.FullName ?? string.Empty);
        NavigateLocal(parent);
    }

    /// <summary>Actualise le dossier courant du panneau local.</summary>
    [RelayCommand]
    private void LocalRefresh() => NavigateLocal(LocalPath);

    /// <summary>Liste un dossier distant.</summary>
    public async Task NavigateRemoteAsync(string path)
    {
        // A blank path is ignored, for example a refresh before the home folder is known.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        IsRemoteBusy = true;
        try
        {
            // The listing is awaited before the pane is cleared, so a failed listing leaves the
            // previous items and RemotePath in place.
            var items = await _remote.ListAsync(path);
            RemoteItems.Clear();
            // Ordering by IsDirectory descending puts folders (true) before files, then sorts by
            // name.
            foreach (var item in items
                         .OrderByDescending(i => i.IsDirectory)
                         .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                RemoteItems.Add(new FileEntry
                {
                    Name = item.Name,
                    FullPath = item.FullPath,
                    IsDirectory = item.IsDirectory,
                    Size = item.Size,
                    Modified = item.ModifiedLocal,
                });
            }

            RemotePath = path;
            StatusText = string.Empty;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Liste distante impossible pour {Path}", path);
            StatusText = $"Dossier distant inaccessible : {ex.Message}";
        }
        finally
        {
            IsRemoteBusy = false;
        }
    }

    /// <summary>Double-clic distant : entre dans le dossier ; les fichiers se téléchargent.</summary>
    public async Task OpenRemoteAsync(FileEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.IsDirectory)
        {
            await NavigateRemoteAsync(entry.FullPath);
        }
        else
        {
            // This bypasses CanDownload; DownloadAsync checks for a local destination itself.
            await DownloadAsync(new[] { entry });
        }
    }

    /// <summary>Remonte d'un niveau dans le dossier distant.</summary>
    [RelayCommand]
    private Task RemoteUpAsync()
    {
        // Qualified with the namespace because the RemotePath property hides the helper type. A
        // null parent (already at the root) or an empty current path results in no navigation.
        var parent = RemotePath?.Length > 0 ? FileTransfer.RemotePath.Parent(RemotePath) : null;
        return parent != null ? NavigateRemoteAsync(parent) : Task.CompletedTask;
    }

    /// <summary>Actualise le dossier distant courant.</summary>
    [RelayCommand]
    private Task RemoteRefreshAsync() => NavigateRemoteAsync(RemotePath);

    /// <summary>Crée un dossier dans le dossier distant courant.</summary>
    [RelayCommand]
    private async Task RemoteNewFolderAsync()
    {
        // A null result means the prompt was cancelled or no interaction is attached.
        var name = _interaction?.PromptText("Nouveau dossier distant", "Nom du dossier");
        if (name == null)
        {
            return;
        }

        if (!FileTransfer.RemotePath.IsValidName(name))
        {
            StatusText = "Nom de dossier invalide.";
            return;
        }

        // The new folder is created in the current remote folder under the trimmed name.
        await RunRemoteAsync(
            () => _remote.CreateDirectoryAsync(FileTransfer.RemotePath.Combine(RemotePath, name.Trim())),
            $"Dossier « {name.Trim()} » créé.");
    }

    private bool HasSingleRemoteSelection => _remoteSelection.Count == 1;
    private bool HasRemoteSelection => _remoteSelection.Count > 0;

    /// <summary>Renomme l'élément distant sélectionné (fichier ou dossier) via le serveur.</summary>
    [RelayCommand(CanExecute = nameof(HasSingleRemoteSelection))]
    private async Task RemoteRenameAsync()
    {
        // The CanExecute guard ensures exactly one selected item when the call comes through the
        // command.
        var entry = _remoteSelection[0];
        var name = _interaction?.PromptText("Renommer", "Nouveau nom", entry.Name);
        // A name unchanged after trimming makes no server call.
        if (name == null || name.Trim() == entry.Name)
        {
            return;
        }

        if (!FileTransfer.RemotePath.IsValidName(name))
        {
            StatusText = "Nom invalide.";
            return;
        }

        // The renamed entry stays in its own parent folder; the current RemotePath is used only
        // when no parent can be derived.
        var target = FileTransfer.RemotePath.Combine(FileTransfer.RemotePath.Parent(entry.FullPath) ?? RemotePath, name.Trim());
        await RunRemoteAsync(
            () => _remote.RenameAsync(entry.FullPath, target),
            $"« {entry.Name} » renommé.");
    }

    /// <summary>Supprime le ou les éléments distants sélectionnés, après confirmation.</summary>
    [RelayCommand(CanExecute = nameof(HasRemoteSelection))]
    private async Task RemoteDeleteAsync()
    {
        // Snapshot taken before any await, so selection changes during the confirmation or the
        // deletes do not alter what is deleted.
        var entries = _remoteSelection.ToList();
        var folders = entries.Count(e => e.IsDirectory);
        // Example: three items including one folder gives "Supprimer définitivement 3 élément(s)
        // sur le serveur (dont 1 dossier(s) et leur contenu) ?".
        var message = entries.Count == 1
            ? $"Supprimer définitivement « {entries[0].Name} »{(folders == 1 ? " et tout son contenu" : string.Empty)} sur le serveur ?"
            : $"Supprimer définitivement {entries.Count} élément(s) sur le serveur{(folders > 0 ? $" (dont {folders} dossier(s) et leur contenu)" : string.Empty)} ?";

        // A missing interaction yields null, which is not true, so nothing is deleted.
        if (_interaction?.Confirm("Supprimer", message) != true)
        {
            return;
        }

        // Items are deleted one after another; the first exception stops the loop, and the refresh
        // in RunRemoteAsync then shows what remains.
        await RunRemoteAsync(async () =>
        {
            foreach (var entry in entries)
            {
                if (entry.IsDirectory)
                {
                    await _remote.DeleteDirectoryAsync(entry.FullPath);
                }
                else
                {
                    await _remote.DeleteFileAsync(entry.FullPath);
                }
            }
        }, $"{entries.Count} élément(s) supprimé(s).");
    }

    private bool CanUpload => _localSelection.Count > 0 && _session.State == SessionState.Connected;

    private bool CanDownload => _remoteSelection.Count > 0
                                && _session.State == SessionState.Connected
                                && !string.IsNullOrEmpty(LocalPath);

    /// <summary>Envoie vers le dossier distant courant les éléments locaux sélectionnés.</summary>
    [RelayCommand(CanExecute = nameof(CanUpload))]
    private Task UploadAsync() => UploadPathsAsync(_localSelection.Where(e => !e.IsDrive).Select(e => e.FullPath));

    /// <summary>Télécharge la sélection distante vers le dossier local courant.</summary>
    [RelayCommand(CanExecute = nameof(CanDownload))]
    private Task DownloadSelectionAsync() => DownloadAsync(_remoteSelection);

    /// <summary>Télécharge la sélection distante vers le dossier local courant.</summary>
    public IAsyncRelayCommand DownloadCommand => DownloadSelectionCommand;

    /// <summary>Envoie des chemins locaux (fichiers ou dossiers) vers le dossier distant courant.</summary>
    public async Task UploadPathsAsync(IEnumerable<string> localPaths)
    {
        // An empty RemotePath means no remote folder has been listed yet, so there is no
        // destination.
        if (_session.State != SessionState.Connected || string.IsNullOrEmpty(RemotePath))
        {
            StatusText = "Connectez-vous avant d'envoyer des fichiers.";
            return;
        }

        var jobs = new List<TransferItem>();
        try
        {
            foreach (var path in localPaths)
            {
                if (File.Exists(path))
                {
                    // A single file goes into the current remote folder under its own name.
                    jobs.Add(new TransferItem(TransferDirection.Upload, path, FileTransfer.RemotePath.Combine(RemotePath, Path.GetFileName(path)), new FileInfo(path).Length));
                }
                else if (Directory.Exists(path))
                {
                    // Trimming the trailing separator gives the folder name: "C:\Data\" becomes
                    // "Data". C:\Data\a\b.txt then maps to RemotePath/Data/a/b.txt. Empty
                    // subfolders produce no job, and paths that are neither file nor folder are
                    // skipped.
                    var root = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    {
                        var relative = Path.GetRelativePath(path, file).Replace(Path.DirectorySeparatorChar, '/');
                        jobs.Add(new TransferItem(TransferDirection.Upload, file, FileTransfer.RemotePath.Combine(FileTransfer.RemotePath.Combine(RemotePath, root), relative), new FileInfo(file).Length));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unreadable subfolder or file gone during the scan: shown like the other errors.
            StatusText = $"Dossier local inaccessible : {ex.Message}";
            // One unreadable entry abandons the whole batch, and nothing is queued.
            return;
        }

        // Avertit avant de remplacer des fichiers existants sur le serveur.
        var existing = RemoteItems
            .Where(r => !r.IsDirectory)
            .Select(r => r.FullPath)
            .ToHashSet(StringComparer.Ordinal);
        // Only files in the currently listed remote folder are compared, by exact ordinal path, so
        // destinations inside uploaded subfolders never count as overwrites here.
        var overwrites = jobs.Count(j => existing.Contains(j.Destination));
        if (overwrites > 0 && _interaction?.Confirm(
                "Remplacer",
                $"{overwrites} fichier(s) existe(nt) déjà sur le serveur. Les remplacer ?") != true)
        {
            // Declining keeps the jobs that do not conflict and drops only those that would
            // replace an existing file.
            jobs.RemoveAll(j => existing.Contains(j.Destination));
        }

        await RunTransfersAsync(jobs);
    }

    private async Task DownloadAsync(IReadOnlyList<FileEntry> entries)
    {
        if (string.IsNullOrEmpty(LocalPath))
        {
            StatusText = "Choisissez d'abord un dossier local de destination.";
            return;
        }

        var jobs = new List<TransferItem>();
        try
        {
            foreach (var entry in entries)
            {
                if (entry.IsDirectory)
                {
                    // Folders are expanded recursively, and each local path segment is cleaned by
                    // SafeLocalName.
                    await CollectRemoteFilesAsync(entry.FullPath, Path.Combine(LocalPath, SafeLocalName(entry.Name)), jobs);
                }
                else
                {
                    jobs.Add(new TransferItem(TransferDirection.Download, entry.FullPath, Path.Combine(LocalPath, SafeLocalName(entry.Name)), entry.Size));
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusText = $"Lecture du dossier distant impossible : {ex.Message}";
            // A listing failure anywhere in the recursion discards every job collected so far.
            return;
        }

        // Les fichiers locaux sont remplacés : on prévient s'ils existent déjà.
        var overwrites = jobs.Count(j => File.Exists(j.Destination));
        if (overwrites > 0 && _interaction?.Confirm(
                "Remplacer",
                $"{overwrites} fichier(s) existe(nt) déjà dans le dossier local. Les remplacer ?") != true)
        {
            // As with uploads, declining removes only the conflicting jobs.
            jobs.RemoveAll(j => File.Exists(j.Destination));
        }

        await RunTransfersAsync(jobs);
    }

    /// <summary>Retire les transferts terminés de la file et libère leurs jetons d'annulation.</summary>
    [RelayCommand]
    private void ClearFinished()
    {
        // ToList takes a snapshot because removing items while enumerating the
        // ObservableCollection would throw.
        foreach (var transfer in Transfers.Where(t => t.IsFinished).ToList())
        {
            Transfers.Remove(transfer);
            // Only finished jobs are disposed here; running jobs keep their cancellation sources.
            transfer.Dispose();
        }
    }

    /// <summary>Annule les transferts en cours et libère la surveillance de session.</summary>
    public void Dispose()
    {
        // Cancelling through each job's command triggers its token, so queued jobs leave WaitAsync
        // and running copies receive cancellation.
        _session.StateChanged -= OnSessionStateChanged;
        foreach (var transfer in Transfers.Where(t => !t.IsFinished))
        {
            transfer.CancelCommand.Execute(null);
        }
    }

    /// <summary>Récupère récursivement les fichiers d'un dossier distant.</summary>
    private async Task CollectRemoteFilesAsync(string remoteDirectory, string localDirectory, List<TransferItem> jobs)
    {
        // Recurses once per subfolder with no depth limit, listing each folder in turn.
        var items = await _remote.ListAsync(remoteDirectory);
        foreach (var item in items)
        {
            var localChild = Path.Combine(localDirectory, SafeLocalName(item.Name));
            if (item.IsDirectory)
            {
                await CollectRemoteFilesAsync(item.FullPath, localChild, jobs);
            }
            else
            {
                jobs.Add(new TransferItem(TransferDirection.Download, item.FullPath, localChild, item.Size));
            }
        }
    }

    /// <summary>Nettoie un nom distant avant de le placer dans un dossier local.</summary>
    private static string SafeLocalName(string name)
    {
        // Each character that is invalid in a local file name becomes '_', so on Windows
        // "a:b?.txt" becomes "a_b_.txt".
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        // Empty, "." and ".." names become "_", so a remote entry cannot point Path.Combine at the
        // destination folder itself or its parent.
        return safe is "" or "." or ".." ? "_" : safe;
    }

    private async Task RunTransfersAsync(List<TransferItem> jobs)
    {
        // An empty batch, for example after every overwrite was declined, leaves the status and
        // panes untouched.
        if (jobs.Count == 0)
        {
            return;
        }

        foreach (var job in jobs)
        {
            // Added before they start so the queue shows waiting jobs while they wait for a
            // semaphore slot.
            Transfers.Add(job);
        }

        StatusText = $"{jobs.Count} transfert(s) ajouté(s) à la file.";
        // RunTransferAsync records failures on each job rather than throwing, so this wait
        // completes once every job has finished, failed or been cancelled.
        await Task.WhenAll(jobs.Select(RunTransferAsync));
        // Rafraîchit la destination si aucun autre transfert ne tourne encore.
        if (Volatile.Read(ref _runningTransfers) == 0)
        {
            // When overlapping batches run, only the batch that finishes with no slot held
            // refreshes, and it refreshes only the panes its own jobs target.
            if (jobs.Any(j => j.Direction == TransferDirection.Upload))
            {
                await NavigateRemoteAsync(RemotePath);
            }

            if (jobs.Any(j => j.Direction == TransferDirection.Download))
            {
                NavigateLocal(LocalPath);
            }
        }

        // Le bilan s'affiche après le rafraîchissement, qui vide le statut en cas de succès.
        var failed = jobs.Count(j => j.HasFailed);
        // Jobs counted as done are those reporting 100 percent progress.
        StatusText = failed == 0
            ? $"{jobs.Count(j => j.Percent >= 100)} transfert(s) terminé(s)."
            : $"{failed} transfert(s) en échec (voir la liste).";
    }

    private async Task RunTransferAsync(TransferItem job)
    {
        try
        {
            // Waiting uses the job's token, so cancelling a queued job frees it without ever
            // taking a slot.
            await _transferSlots.WaitAsync(job.Token);
        }
        catch (OperationCanceledException)
        {
            job.Failed(string.Empty, cancelled: true);
            // Returns before the counter is incremented, so the finally block never releases a
            // slot this job did not take.
            return;
        }

        Interlocked.Increment(ref _runningTransfers);
        try
        {
            job.Started();

            // Progress<T> remonte la progression sur le thread d'interface.
            var progress = new Progress<TransferProgress>(job.Report);
            if (job.Direction == TransferDirection.Upload)
            {
                await _remote.UploadFileAsync(job.Source, job.Destination, progress, job.Token);
            }
            else
            {
                // Creates the nested local folders of a recursive download; the destination always
                // comes from Path.Combine with a non-empty LocalPath, so it has a directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(job.Destination)!);
                await _remote.DownloadFileAsync(job.Source, job.Destination, progress, job.Token);
            }

            job.Completed();
        }
        catch (OperationCanceledException)
        {
            job.Failed(string.Empty, cancelled: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Transfert en échec : {File}", job.FileName);
            job.Failed(ex.Message, cancelled: false);
        }
        finally
        {
            // The decrement and Release pair with the increment and the successful WaitAsync
            // above, on success, failure or cancellation alike.
            Interlocked.Decrement(ref _runningTransfers);
            _transferSlots.Release();
        }
    }

    /// <summary>Lance une opération distante puis rafraîchit le panneau ; les erreurs remontent en statut.</summary>
    private async Task RunRemoteAsync(Func<Task> operation, string success)
    {
        // The result message is held back and written only after the refresh.
        IsRemoteBusy = true;
        string status;
        try
        {
            await operation();
            status = success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Opération distante en échec");
            status = $"Opération impossible : {ex.Message}";
        }
        finally
        {
            IsRemoteBusy = false;
        }

        // The remote panel is refreshed on success and on failure, so it shows whatever the server
        // now holds after a partial operation. The result is shown afterwards, as the refresh
        // clears the status line on success.
        await NavigateRemoteAsync(RemotePath);
        StatusText = status;
    }

    private async Task InitializeRemoteAsync()
    {
        if (_remoteInitialized)
        {
            // On reconnection the home folder is already known, so only the current folder is
            // listed again.
            await NavigateRemoteAsync(RemotePath);
            return;
        }

        try
        {
            var home = await _remote.GetHomeDirectoryAsync();
            // Set only after the home directory is obtained, so a failure makes the next
            // connection try again.
            _remoteInitialized = true;
            await NavigateRemoteAsync(home);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StatusText = $"Dossier distant inaccessible : {ex.Message}";
        }
    }

    private void OnSessionStateChanged(object? sender, SessionStateChangedEventArgs e)
    {
        // La session peut signaler son état depuis un autre thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a WPF Application, for example during shutdown, state changes are ignored.
        if (dispatcher == null)
        {
            return;
        }

        // BeginInvoke queues the work on the UI thread without blocking the session's thread; the
        // CanExecute checks read the session state from there.
        dispatcher.BeginInvoke(() =>
        {
            UploadCommand.NotifyCanExecuteChanged();
            DownloadCommand.NotifyCanExecuteChanged();
            // Remote initialization waits for Attach, since the pane is only meaningful once a
            // view is attached.
            if (e.Current == SessionState.Connected && _interaction != null)
            {
                _ = InitializeRemoteAsync();
            }
        });
    }

    private static string DefaultLocalFolder()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Uses the Downloads folder under the user profile, or Documents when Downloads does not
        // exist.
        return Directory.Exists(downloads) ? downloads : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
}
