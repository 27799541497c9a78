using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenmeTor.Infrastructure;

/// <summary>
/// Résout les emplacements de stockage sur le poste local.
///
/// L'emplacement des données de consultation locale est modifiable depuis l'application.
/// Comme sa valeur doit être connue avant d'ouvrir la base, il est enregistré dans un
/// fichier <c>location.json</c> situé à l'emplacement par défaut (le « bootstrap »).
/// Une variable d'environnement reste prioritaire et impose son emplacement.
/// </summary>
public sealed class AppPaths
{
    public const string DataDirectoryEnvironmentVariable = "ZENMETOR_DATA_DIR";
    public const string LegacyDataDirectoryEnvironmentVariable = "NEXUSREMOTE_DATA_DIR";
    public const string HomeEnvironmentVariable = "ZENMETOR_HOME";
    public const string DatabaseFileName = "zenmetor.db";
    public const string LegacyDatabaseFileName = "nexusremote.db";
    public const string LocationFileName = "location.json";

    private const string FolderName = "zenmeTor";
    private const string LegacyFolderName = "NexusRemote";

    /// <summary>
    /// The path is stored fully qualified so later comparisons with SamePath and IsInside work on
    /// absolute paths. Null, empty or whitespace input throws.
    /// </summary>
    public AppPaths(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);

        DataDirectory = Path.GetFullPath(dataDirectory);
    }

    public string DataDirectory { get; }

    public string DatabasePath
    {
        get
        {
            var current = Path.Combine(DataDirectory, DatabaseFileName);
            var legacy = Path.Combine(DataDirectory, LegacyDatabaseFileName);

            // The legacy name is used only while the new file is missing. If neither file exists,
            // the new name is returned, so a fresh database is always created as zenmetor.db.
            return !File.Exists(current) && File.Exists(legacy) ? legacy : current;
        }
    }
    public string LogsDirectory => Path.Combine(DataDirectory, "logs");
    public string BackupsDirectory => Path.Combine(DataDirectory, "backups");

    /// <summary>
    /// Emplacement par défaut où se trouve le fichier <c>location.json</c>. Il vaut
    /// <c>null</c> quand l'emplacement est imposé par la variable d'environnement.
    /// </summary>
    public string? BootstrapDirectory { get; private init; }

    /// <summary>Vrai si l'emplacement des données peut être changé depuis l'application.</summary>
    public bool CanRelocate => BootstrapDirectory is not null;

    /// <summary>
    /// Destination d'un déplacement demandé, qui sera appliqué au prochain démarrage
    /// (avant l'ouverture de la base). <c>null</c> si aucun déplacement n'est en attente.
    /// </summary>
    public string? PendingMoveTarget { get; private set; }

    /// <summary>Compte rendu des migrations appliquées au démarrage (dossier par défaut, base renommée).</summary>
    public string? MigrationReport { get; private set; }

    /// <summary>
    /// Vrai quand un déplacement était demandé au démarrage mais n'a pas pu aboutir :
    /// l'application tourne alors sur les données existantes et l'UI doit le dire.
    /// </summary>
    public bool MoveFailed { get; private set; }

    /// <summary>Vrai quand un déplacement demandé au démarrage vient d'aboutir.</summary>
    public bool MoveSucceeded { get; private set; }

    /// <summary>
    /// Order of precedence: ZENMETOR_DATA_DIR, then NEXUSREMOTE_DATA_DIR (only when the first is
    /// empty or whitespace), then ZENMETOR_HOME as the bootstrap, then the default folder under
    /// local application data.
    /// </summary>
    public static AppPaths CreateDefault()
    {
        var overridden = Environment.GetEnvironmentVariable(DataDirectoryEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(overridden))
        {
            overridden = Environment.GetEnvironmentVariable(LegacyDataDirectoryEnvironmentVariable);
        }

        if (!string.IsNullOrWhiteSpace(overridden))
        {
            // A forced directory never gets a BootstrapDirectory, so CanRelocate is false and
            // location.json is never read.
            var forced = new AppPaths(overridden);
            forced.MigrationReport = forced.RenameLegacyDatabase();
            return forced;
        }

        var home = Environment.GetEnvironmentVariable(HomeEnvironmentVariable);
        if (!string.IsNullOrEmpty(home))
        {
            return Resolve(new AppPaths(home));
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The legacy folder is renamed before Resolve runs, so location.json is read from
        // whichever folder survives the rename.
        return Resolve(MigrateDefaultFolder(
            Path.Combine(localAppData, LegacyFolderName),
            Path.Combine(localAppData, FolderName)));
    }

    /// <summary>
    /// Résout l'emplacement effectif des données en lisant <c>location.json</c> dans le
    /// bootstrap, puis applique les opérations restées en fin de processus précédent.
    /// Exposé <c>internal</c> pour être testé sans passer par l'environnement.
    /// </summary>
    internal static AppPaths Resolve(AppPaths bootstrap)
    {
        var bootstrapDirectory = bootstrap.DataDirectory;
        var location = ReadLocation(bootstrapDirectory);

        // A directory recorded in location.json wins over the bootstrap. Without one, the data
        // lives in the bootstrap itself.
        var directory = !string.IsNullOrEmpty(location.DataDirectory)
            ? Path.GetFullPath(location.DataDirectory)
            : bootstrapDirectory;

        var messages = new List<string>();
        // Keeps the report from the folder and database migration so it is not lost when the new
        // instance is built.
        if (bootstrap.MigrationReport is not null)
        {
            messages.Add(bootstrap.MigrationReport);
        }

        var failed = false;
        var moved = false;

        var pending = location.PendingMove;
        if (!string.IsNullOrEmpty(pending))
        {
            var target = Path.GetFullPath(pending);
            // When the data sits in the bootstrap, location.json is left out of the move. The
            // pointer has to stay where the next start will look for it.
            var result = DataMover.Move(
                directory, target, SamePath(directory, bootstrapDirectory) ? new[] { LocationFileName } : Array.Empty<string>());

            if (result.Success)
            {
                messages.Add(result.Message);
                directory = target;
                moved = true;
            }
            else
            {
                failed = true;
                messages.Add(result.Message);
            }

            // Rewritten after both success and failure. PendingMove is always cleared, so a failed
            // move is not retried on every start. If the data ends up back in the bootstrap, both
            // fields are null and the file is deleted.
            WriteLocation(bootstrapDirectory, new DataLocation(SamePath(directory, bootstrapDirectory) ? null : directory, null));
        }

        // PendingMoveTarget stays null here because any pending move was consumed above.
        return new AppPaths(directory)
        {
            BootstrapDirectory = bootstrapDirectory,
            MigrationReport = messages.Count == 0 ? null : string.Join(' ', messages),
            MoveFailed = failed,
            MoveSucceeded = moved
        };
    }

    /// <summary>Vrai si les données du dossier courant existent déjà (base actuelle ou ancienne).</summary>
    public bool DatabaseExists => File.Exists(DatabasePath);

    /// <summary>Vrai si un dossier contient déjà des données (base actuelle ou ancienne).</summary>
    public static bool ContainsDatabase(string directory) =>
        File.Exists(Path.Combine(directory, DatabaseFileName))
        || File.Exists(Path.Combine(directory, LegacyDatabaseFileName));

    public static bool IsDatabaseFileName(string fileName) =>
        string.Equals(fileName, DatabaseFileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(fileName, LegacyDatabaseFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The empty suffix is the database file itself. It is renamed before its -wal and -shm
    /// companions.
    /// </summary>
    private static readonly string[] SqliteSuffixes = ["", "-wal", "-shm"];

    /// <summary>
    /// Renomme une ancienne base (<c>nexusremote.db</c>) en <c>zenmetor.db</c> quand
    /// l'application tourne sur des données déjà existantes.
    ///
    /// <para>
    /// Les fichiers <c>-wal</c> et <c>-shm</c> sont renommés avec. Si l'opération échoue,
    /// on revient en arrière pour ne jamais laisser un état incohérent, et l'application
    /// continue sur l'ancien nom.
    /// </para>
    /// </summary>
    internal string? RenameLegacyDatabase()
    {
        var legacy = Path.Combine(DataDirectory, LegacyDatabaseFileName);
        var current = Path.Combine(DataDirectory, DatabaseFileName);

        // An existing zenmetor.db is never overwritten. When both names exist, nothing is renamed
        // and DatabasePath picks the new one.
        if (!File.Exists(legacy) || File.Exists(current))
        {
            return null;
        }

        var renamed = new List<(string From, string To)>();
        try
        {
            foreach (var suffix in SqliteSuffixes)
            {
                var source = Path.Combine(DataDirectory, LegacyDatabaseFileName + suffix);
                var target = Path.Combine(DataDirectory, DatabaseFileName + suffix);
                if (File.Exists(source))
                {
                    // File.Move without overwrite throws if a target such as zenmetor.db-wal
                    // already exists. That sends control to the rollback below.
                    File.Move(source, target);
                    renamed.Add((source, target));
                }
            }

            return $"Base de données renommée en {DatabaseFileName}.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Undoes the renames in reverse order, so the database file is restored last.
            foreach (var (source, target) in Enumerable.Reverse(renamed))
            {
                try
                {
                    File.Move(target, source);
                }
                catch (Exception rollbackException) when (rollbackException is IOException or UnauthorizedAccessException)
                {
                    // Le retour en arrière est best-effort : l'app tourne de toute façon.
                }
            }

            // Reports instead of throwing. DatabasePath still finds the legacy file because the
            // new one is absent again.
            return $"Renommage de la base reporté : {exception.Message}";
        }
    }

    public void EnsureCreated()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(BackupsDirectory);
    }

    /// <summary>
    /// Modifie l'emplacement des données. Il est pris en compte au prochain démarrage
    /// de l'application, avant l'ouverture de la base. Les données ne sont pas déplacées :
    /// elles restent dans l'ancien dossier, qui cesse de servir de source.
    /// </summary>
    public AppPaths UseDataDirectory(string directory)
    {
        if (BootstrapDirectory is null)
        {
            throw new InvalidOperationException(
                $"L'emplacement des données est imposé par la variable d'environnement {DataDirectoryEnvironmentVariable}.");
        }

        // A relative path is refused so the choice does not depend on the process working
        // directory.
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
        {
            throw new InvalidOperationException("Choisissez un dossier avec un chemin complet (par exemple D:\\zenmeTor).");
        }

        var fullPath = Path.GetFullPath(directory);

        // Revenir au dossier par défaut supprime simplement le choix enregistré.
        WriteLocation(BootstrapDirectory, new DataLocation(
            SamePath(fullPath, BootstrapDirectory) ? null : fullPath, null));

        // A new instance is returned. This instance keeps pointing at the previous directory, so
        // callers must switch to the result.
        var applied = new AppPaths(fullPath) { BootstrapDirectory = BootstrapDirectory };
        // Null reports are filtered out. Example: "Dossier de données choisi : D:\x." alone when
        // there was no earlier report and no rename.
        applied.MigrationReport = string.Join(
            ' ',
            new[] { MigrationReport, $"Dossier de données choisi : {fullPath}.", applied.RenameLegacyDatabase() }
                .Where(report => report is not null));

        return applied;
    }

    /// <summary>
    /// Demande de déplacer les données dans un dossier. Comme la base est ouverte au démarrage,
    /// l'opération a lieu au prochain redémarrage.
    /// </summary>
    public void RequestMove(string target)
    {
        if (BootstrapDirectory is null)
        {
            throw new InvalidOperationException(
                $"L'emplacement des données est imposé par la variable d'environnement {DataDirectoryEnvironmentVariable}.");
        }

        // Le fichier de pointage vit dans le bootstrap : laisser le conflit de nom remonter
        // « fichiers existants » serait un dilemme sans issue pour l'utilisateur.
        var ignoredFileName = !string.IsNullOrWhiteSpace(target)
            && Path.IsPathFullyQualified(target)
            && SamePath(target, BootstrapDirectory)
                ? LocationFileName
                : null;

        // Validation also creates the destination and writes a probe file in it.
        var problem = ValidateMoveTarget(DataDirectory, target, ignoredFileName);
        if (problem is not null)
        {
            throw new InvalidOperationException(problem);
        }

        var fullPath = Path.GetFullPath(target);
        var location = ReadLocation(BootstrapDirectory);
        // The recorded DataDirectory is kept. Only the pending move is replaced, and the data
        // stays where it is until the next start.
        WriteLocation(BootstrapDirectory, location with { PendingMove = fullPath });
        PendingMoveTarget = fullPath;
    }

    /// <summary>Annule un déplacement enregistré mais pas encore effectué.</summary>
    public void CancelMove()
    {
        if (BootstrapDirectory is null)
        {
            return;
        }

        var location = ReadLocation(BootstrapDirectory);
        // If no custom directory is recorded either, WriteLocation deletes the file.
        WriteLocation(BootstrapDirectory, location with { PendingMove = null });
        PendingMoveTarget = null;
    }

    /// <summary>
    /// Vérifie qu'un dossier de destination est utilisable (la vérification d'écriture
    /// crée un fichier témoin immédiatement supprimé).
    /// Retourne <c>null</c> si le dossier convient. <paramref name="ignoredFileName"/> désigne
    /// un seul fichier dont la présence est tolérée : le pointage du bootstrap
    /// (<c>location.json</c>) que l'application a elle-même écrit dans le dossier par défaut.
    /// </summary>
    public static string? ValidateMoveTarget(string currentDirectory, string target, string? ignoredFileName = null)
    {
        // Cheap path checks run first, the emptiness check next, and the write probe last, so
        // nothing is created for an unusable target.
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target))
        {
            return "Choisissez un dossier avec un chemin complet (par exemple D:\\zenmeTor).";
        }

        var destination = Path.GetFullPath(target);
        var current = Path.GetFullPath(currentDirectory);

        if (SamePath(destination, current))
        {
            return "Les données se trouvent déjà dans ce dossier.";
        }

        // Nesting is refused because copying into a subfolder of the source would enumerate the
        // copies, and deleting the source would remove the destination.
        if (IsInside(destination, current) || IsInside(current, destination))
        {
            return "Le nouveau dossier ne peut pas être à l'intérieur de l'actuel (ni l'inverse).";
        }

        // A destination that does not exist is accepted. With ignoredFileName null, every entry
        // counts.
        if (Directory.Exists(destination)
            && Directory.EnumerateFileSystemEntries(destination).Any(entry =>
                !string.Equals(Path.GetFileName(entry), ignoredFileName, StringComparison.OrdinalIgnoreCase)))
        {
            return "Choisissez un dossier vide (ou qui n'existe pas encore) : aucun fichier existant n'est jamais écrasé.";
        }

        // Recorded before CreateDirectory so the cleanup below only removes a folder that this
        // check created.
        var created = !Directory.Exists(destination);

        try
        {
            Directory.CreateDirectory(destination);
            // A GUID name cannot clash with an existing file.
            var probe = Path.Combine(destination, $".zenmetor-write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return $"Impossible d'écrire dans ce dossier : {exception.Message}";
        }
        finally
        {
            // The folder is removed only if it is empty. A probe that could not be deleted keeps
            // the folder in place.
            if (created && Directory.Exists(destination) && !Directory.EnumerateFileSystemEntries(destination).Any())
            {
                Directory.Delete(destination);
            }
        }
    }

    /// <summary>
    /// Renomme <c>NexusRemote</c> en <c>zenmeTor</c> quand l'application a été démarrée
    /// sur des données déjà existantes. Best-effort : si un fichier du dossier est verrouillé,
    /// l'application tourne simplement sur l'ancien dossier, sans jamais le perdre.
    /// </summary>
    internal static AppPaths MigrateDefaultFolder(
        string legacyDirectory,
        string directory)
    {
        // Runs only when the new folder is absent. If both folders exist, the legacy one is left
        // alone and the new one is used.
        if (!Directory.Exists(directory) && Directory.Exists(legacyDirectory))
        {
            try
            {
                Directory.Move(legacyDirectory, directory);
                var migrated = new AppPaths(directory);
                migrated.MigrationReport =
                    $"Données migrées de « {legacyDirectory} » vers « {directory} ». "
                    + migrated.RenameLegacyDatabase();
                return migrated;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The legacy folder becomes the bootstrap, so location.json is read from there on
                // this start.
                return new AppPaths(legacyDirectory)
                {
                    MigrationReport =
                        "Migration du dossier de données reportée (fichiers en cours d'utilisation ?) : "
                        + exception.Message
                };
            }
        }

        var paths = new AppPaths(directory);
        paths.MigrationReport = paths.RenameLegacyDatabase();
        return paths;
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// A missing file, a literal JSON null, or malformed JSON all give an empty location. Only
    /// JsonException is caught; I/O errors propagate.
    /// </summary>
    internal static DataLocation ReadLocation(string bootstrapDirectory)
    {
        var path = Path.Combine(bootstrapDirectory, LocationFileName);

        try
        {
            return !File.Exists(path)
                ? new DataLocation(null, null)
                : JsonSerializer.Deserialize<DataLocation>(File.ReadAllText(path), JsonOptions)
                    ?? new DataLocation(null, null);
        }
        catch (JsonException)
        {
            // Un fichier illisible ne doit jamais empêcher l'application de démarrer.
            return new DataLocation(null, null);
        }
    }

    private static void WriteLocation(string bootstrapDirectory, DataLocation location)
    {
        var path = Path.Combine(bootstrapDirectory, LocationFileName);

        // The default state is represented by no file at all rather than an empty JSON object.
        if (location.DataDirectory is null && location.PendingMove is null)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return;
        }

        Directory.CreateDirectory(bootstrapDirectory);

        // Écriture par remplacement atomique pour ne pas risquer un fichier à moitié écrit.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(location, JsonOptions));
        // The temporary file replaces the real one in a single move, so a reader sees either the
        // old content or the new one.
        File.Move(temporaryPath, path, overwrite: true);
    }

    /// <summary>
    /// Case and trailing separators are ignored: "C:\Data\" equals "c:\data".
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Vrai si <paramref name="path"/> se trouve dans <paramref name="folder"/> ou l'un de ses sous-dossiers.</summary>
    private static bool IsInside(string path, string folder) =>
        Path.GetFullPath(path).StartsWith(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Modèle du fichier <c>location.json</c>.
/// <c>BootstrapDirectory</c> ne figure jamais dedans, puisque c'est le contenant du fichier.
/// </summary>
internal sealed record DataLocation(string? DataDirectory, string? PendingMove);
