/*
 * Writes the connection catalog (folders and connections), optionally the theme and auto-lock
 * setting, and optionally every vault credential encrypted under a separate export password, as
 * one JSON document, and reads such documents back. Export is a single ExportAsync call. Import
 * runs in order: ReadAsync checks format and version and returns an ImportPackage, PreviewAsync
 * counts invalid and duplicate connections without writing, and ImportAsync creates everything. On
 * import, folder, connection and credential ids are replaced by newly created ones and references
 * are remapped. ExportAsync and ImportAsync both wipe the caller's password array when they
 * finish, whether they succeed or fail.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Repositories;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Services;
using ZenmeTor.Security.Cryptography;

namespace ZenmeTor.Infrastructure.Transfer;

/// <summary>
/// Exporte / importe la configuration complète : connexions, dossiers, préférences, et — chiffrés par un mot de passe
/// d’export distinct — les identifiants du coffre (mots de passe, clés privées en clair).
/// </summary>
public sealed class ConfigurationTransferService(IConnectionRepository connections, IApplicationSettingsRepository settings,
    IVaultService vault, ICredentialProvider credentials, TimeProvider timeProvider, ILogger<ConfigurationTransferService> logger)
{
    /// <summary>Itérations PBKDF2 du mot de passe d’export (OWASP : 600 000).</summary>
    public int KdfIterations { get; init; } = 600_000;

    /// <summary>Écrit l’export dans <paramref name="output"/> (JSON).</summary>
    public async Task<ExportResult> ExportAsync(Stream output, ExportOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(options);
        // The finally clears options.Password even when credentials were not requested or an
        // exception escapes, so the caller's array is unusable after this call.
        try
        {
            ConnectionCatalog catalog = await connections.GetCatalogAsync(cancellationToken).ConfigureAwait(false);
            DateTime now = timeProvider.GetUtcNow().UtcDateTime;
            // Null when the assembly carries no version; the file then stores no application
            // version.
            string? appVersion = typeof(ConfigurationTransferService).Assembly.GetName().Version?.ToString();

            List<FolderDto> folders = catalog.Folders.Select(f => new FolderDto(f.Id, f.Name, f.ParentId, f.SortOrder)).ToList();
            // The DTOs keep the local ids and the FolderId/CredentialId references; ImportAsync
            // later maps these onto new ids.
            List<ConnectionDto> connectionDtos = catalog.Connections.Select(ToDto).ToList();
            Dictionary<string, string>? exportedSettings = options.IncludeSettings ? await ReadSettingsAsync(cancellationToken).ConfigureAwait(false) : null;
            // Throws if the vault is locked or the password fails the policy; nothing has been
            // written to output yet, because serialization only happens below.
            EncryptedBlockDto? encryptedCredentials = options.IncludeCredentials ? await EncryptCredentialsAsync(options.Password, cancellationToken).ConfigureAwait(false) : null;

            var file = new ExportFileDto(ExportFormat.FormatName, ExportFormat.CurrentVersion, now, appVersion, folders, connectionDtos, exportedSettings, encryptedCredentials);
            await JsonSerializer.SerializeAsync(output, file, ExportFormat.Json, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Configuration exportée : {Folders} dossiers, {Connections} connexions, {Credentials} identifiants",
                file.Folders.Count, file.Connections.Count, file.Credentials?.Count ?? 0);
            // The credential count is the block's Count, i.e. credentials actually encrypted,
            // which excludes those that could not be resolved.
            return new ExportResult(file.Folders.Count, file.Connections.Count, file.Credentials?.Count ?? 0);
        }
        finally
        {
            SensitiveData.Wipe(options.Password);
        }
    }

    /// <summary>Charge un export depuis <paramref name="input"/> (validation du format uniquement).</summary>
    public async Task<ImportPackage> ReadAsync(Stream input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The size limit can only be checked on seekable streams; other streams are read without
        // it.
        if (input.CanSeek && input.Length > ExportFormat.MaxFileSize)
        {
            throw new ConfigurationTransferException("Le fichier est trop volumineux pour être un export zenmeTor.");
        }

        ExportFileDto? file;
        try
        {
            // Returns null when the JSON is the literal null; the check below handles that case.
            file = await JsonSerializer.DeserializeAsync<ExportFileDto>(input, ExportFormat.Json, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw new ConfigurationTransferException("Le fichier n'est pas un export zenmeTor valide.", ex);
        }

        // Both the current and the legacy format names are accepted.
        if (file is null || file.Format is not (ExportFormat.FormatName or ExportFormat.LegacyFormatName))
        {
            throw new ConfigurationTransferException("Le fichier n'est pas un export zenmeTor.");
        }

        // Only newer versions are refused; older or equal versions are read with the same DTO.
        if (file.Version > ExportFormat.CurrentVersion)
        {
            throw new ConfigurationTransferException("Cet export provient d'une version plus récente d'zenmeTor.");
        }

        logger.LogInformation("Lecture d'un export (version {Version}, {Connections} connexions, identifiants : {HasCredentials})",
            file.Version, file.Connections?.Count ?? 0, file.Credentials is not null);
        // Null folder and connection lists become empty lists so later code can enumerate them
        // directly; Settings and Credentials stay nullable.
        return new ImportPackage(file with { Folders = file.Folders ?? [], Connections = file.Connections ?? [] });
    }

    /// <summary>Évalue l’impact d’un import sans rien modifier (nombre de doublons, connexions invalides).</summary>
    public async Task<ImportPreview> PreviewAsync(ImportPackage package, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        ConnectionCatalog catalog = await connections.GetCatalogAsync(cancellationToken).ConfigureAwait(false);
        HashSet<string> existingKeys = catalog.Connections.Select(DuplicateKey).ToHashSet();
        int duplicates = 0;
        int invalid = 0;
        foreach (ConnectionDto dto in package.File.Connections)
        {
            ConnectionEntry? entry = ToEntry(dto);
            // Uses the same checks as ImportAsync. Keys are not added as entries are seen, so
            // duplicates inside the file itself are not counted. Two identical entries absent
            // locally give 0 duplicates here, while ImportAsync with SkipDuplicates imports one
            // and skips one.
            if (entry is null || ConnectionValidator.Validate(entry).Count > 0)
            {
                invalid++;
                continue;
            }
            if (existingKeys.Contains(DuplicateKey(entry)))
            {
                duplicates++;
            }
        }

        return new ImportPreview(package, duplicates, invalid);
    }

    /// <summary>Importe les connexions, dossiers, préférences et identifiants d’un package.</summary>
    public async Task<ImportReport> ImportAsync(ImportPackage package, ImportOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(options);
        var warnings = new List<string>();
        try
        {
            // Decryption comes before any write, so a wrong password or a corrupt block aborts the
            // import with nothing changed.
            var importedCredentials = options.ImportCredentials && package.HasCredentials ? DecryptCredentials(package.File.Credentials!, options.Password) : [];
            if (importedCredentials.Count > 0 && vault.State != VaultState.Unlocked)
            {
                // The decrypted secrets must be wiped here because the finally only clears the
                // password.
                WipeAll(importedCredentials);
                throw new ConfigurationTransferException("Déverrouillez (ou créez) le coffre-fort pour importer les identifiants.");
            }

            ConnectionCatalog existing = await connections.GetCatalogAsync(cancellationToken).ConfigureAwait(false);
            HashSet<string> existingKeys = existing.Connections.Select(DuplicateKey).ToHashSet();
            IReadOnlyList<CredentialSummary> localCredentials = await vault.GetCredentialsAsync(cancellationToken).ConfigureAwait(false);
            // Lets connections keep a credential id that already exists in this vault, e.g. when
            // re-importing an export made from the same vault.
            HashSet<Guid> localCredentialIds = localCredentials.Select(c => c.Id).ToHashSet();

            // Maps exported credential ids to the ids returned by SaveCredentialAsync.
            var credentialMap = new Dictionary<Guid, Guid>();
            foreach (DecryptedCredential credential in importedCredentials)
            {
                try
                {
                    credentialMap[credential.Id] = await vault.SaveCredentialAsync(credential.Draft, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    warnings.Add($"Identifiant « {credential.Draft.Name} » ignoré : {ex.Message}");
                }
            }

            // Dossier racine des import, dossiers (parents d'abord).
            Guid? rootId = null;
            var foldersCreated = 0;
            // With a non-blank name, every top-level imported folder and every connection without
            // a mapped folder goes under this new folder; otherwise they land at the catalog root
            // (rootId null).
            if (!string.IsNullOrWhiteSpace(options.RootFolderName))
            {
                var root = new ConnectionFolder { Name = options.RootFolderName.Trim() };
                await connections.AddFolderAsync(root, cancellationToken).ConfigureAwait(false);
                rootId = root.Id;
                foldersCreated++;
            }

            var folderMap = new Dictionary<Guid, Guid>();
            foreach (FolderDto folder in OrderParentsFirst(package.File.Folders))
            {
                // The parent is found in folderMap because OrderParentsFirst yields parents before
                // their children; a parent absent from the export falls back to rootId.
                Guid? parent = folder.ParentId is { } p && folderMap.TryGetValue(p, out Guid mapped) ? mapped : rootId;
                var created = new ConnectionFolder { Name = string.IsNullOrWhiteSpace(folder.Name) ? "Dossier" : folder.Name.Trim(), ParentId = parent, SortOrder = folder.SortOrder };
                await connections.AddFolderAsync(created, cancellationToken).ConfigureAwait(false);
                folderMap[folder.Id] = created.Id;
                foldersCreated++;
            }

            var imported = 0;
            var duplicates = 0;
            var invalid = 0;
            var unresolvedCredentials = 0;
            foreach (ConnectionDto dto in package.File.Connections)
            {
                ConnectionEntry? entry = ToEntry(dto);
                // A null entry means the protocol could not be parsed, and that is reported as the
                // single problem.
                IReadOnlyList<string> problems = entry is null ? ["protocole inconnu"] : ConnectionValidator.Validate(entry);
                if (entry is null || problems.Count > 0)
                {
                    invalid++;
                    warnings.Add($"Connexion « {dto.Name} » ignorée : {string.Join(' ', problems)}");
                    continue;
                }

                string key = DuplicateKey(entry);
                // With SkipDuplicates off, matching connections are imported again with new ids.
                if (options.SkipDuplicates && existingKeys.Contains(key))
                {
                    duplicates++;
                    continue;
                }

                entry.Id = Guid.NewGuid(); // jamais la clé primaire de l'export
                // Folder references not created by this import, including ones whose folder was
                // dropped, fall back to the import root.
                entry.FolderId = entry.FolderId is { } fid && folderMap.TryGetValue(fid, out Guid mappedFolder) ? mappedFolder : rootId;
                entry.LastConnectedUtc = null;
                // Resolution order: remap to the newly saved credential, else keep the id if the
                // local vault already has it, else clear it and count it for the summary warning.
                if (entry.CredentialId is { } cid)
                {
                    if (credentialMap.TryGetValue(cid, out Guid newCid))
                    {
                        entry.CredentialId = newCid;
                    }
                    else if (!localCredentialIds.Contains(cid))
                    {
                        entry.CredentialId = null;
                        unresolvedCredentials++;
                    }
                }

                try
                {
                    await connections.AddConnectionAsync(entry, cancellationToken).ConfigureAwait(false);
                    // Adding the key makes later identical entries in the same file count as
                    // duplicates.
                    existingKeys.Add(key);
                    imported++;
                }
                catch (Exception ex) when (ex is ArgumentException or EntityNotFoundException)
                {
                    invalid++;
                    warnings.Add($"Connexion « {dto.Name} » ignorée : {ex.Message}");
                }
            }

            if (unresolvedCredentials > 0)
            {
                warnings.Add($"{unresolvedCredentials} connexion(s) référençaient un identifiant non exporté : le mot de passe sera demandé à la connexion.");
            }

            string? theme = null;
            if (options.ImportSettings && package.File.Settings is { } exportedSettings)
            {
                // Only these three theme values are applied; any other value is ignored without a
                // warning.
                if (exportedSettings.TryGetValue(ExportFormat.ThemeSetting, out string? exportedTheme) && exportedTheme is "System" or "Light" or "Dark")
                {
                    await settings.SetAsync(SettingKeys.Theme, exportedTheme, cancellationToken).ConfigureAwait(false);
                    theme = exportedTheme;
                }

                // Auto-lock is applied only when the value parses as an integer and the vault is
                // configured.
                if (exportedSettings.TryGetValue(ExportFormat.AutoLockSetting, out string? autoLock) && int.TryParse(autoLock, out int minutes) && vault.State != VaultState.NotConfigured)
                {
                    await vault.SetAutoLockMinutesAsync(minutes, cancellationToken).ConfigureAwait(false);
                }
            }

            // Secrets are wiped once the vault has stored them; the return value carries only
            // counts and warnings.
            WipeAll(importedCredentials);
            foreach (string warning in warnings)
            {
                logger.LogWarning("Import : {Warning}", warning);
            }

            logger.LogInformation("Import terminé : {Connections} connexions, {Folders} dossiers, {Credentials} identifiants, {Duplicates} doublons ignorés, {Invalid} invalides",
                imported, foldersCreated, credentialMap.Count, duplicates, invalid);
            // The credential count is credentialMap.Count, i.e. only credentials the vault
            // accepted.
            return new ImportReport(foldersCreated, imported, duplicates, invalid, credentialMap.Count, theme, warnings);
        }
        finally
        {
            SensitiveData.Wipe(options.Password);
        }
    }

    /// <summary>
    /// The protocol is written as its enum name, and an empty tag list is written as null.
    /// </summary>
    private static ConnectionDto ToDto(ConnectionEntry c) => new(
        c.Id, c.Name, c.Host, c.Port, c.Protocol.ToString(), c.Username, c.CredentialId, c.FolderId,
        c.Description, c.Tags.Count > 0 ? [.. c.Tags] : null, c.IconKey, c.Color, c.IsFavorite, c.ProtocolSettingsJson);

    private static ConnectionEntry? ToEntry(ConnectionDto d)
    {
        // Rejects unparseable names, undefined numeric values and any all-digit string, so only
        // protocol names are accepted, never numbers, even ones that match a defined member.
        if (!Enum.TryParse(d.Protocol, ignoreCase: true, out ProtocolType protocol) || !Enum.IsDefined(protocol) || d.Protocol.All(char.IsDigit))
        {
            return null;
        }

        // The exported Id is copied here, but ImportAsync replaces it; Name and Host are trimmed
        // and null becomes empty, and tags are re-joined and passed through TagParser.
        return new ConnectionEntry
        {
            Id = d.Id,
            Name = d.Name?.Trim() ?? string.Empty,
            Host = d.Host?.Trim() ?? string.Empty,
            Port = d.Port,
            Protocol = protocol,
            Username = d.Username,
            CredentialId = d.CredentialId,
            FolderId = d.FolderId,
            Description = d.Description,
            Tags = d.Tags is null ? [] : TagParser.Parse(string.Join(',', d.Tags)),
            IconKey = d.IconKey,
            Color = d.Color,
            IsFavorite = d.IsFavorite,
            ProtocolSettingsJson = d.ProtocolSettings,
        };
    }

    /// <summary>
    /// Host and username are trimmed and upper-cased with the invariant culture, and a null
    /// username gives an empty last segment. Host " Srv.Local ", port 22 and username "Admin" give
    /// "&lt;protocol&gt;|SRV.LOCAL|22|ADMIN".
    /// </summary>
    private static string DuplicateKey(ConnectionEntry c) => $"{c.Protocol}|{c.Host.Trim().ToUpperInvariant()}|{c.Port}|{c.Username?.Trim().ToUpperInvariant()}";

    /// <summary>
    /// Breadth-first walk from root folders, so each folder appears after its parent.
    /// </summary>
    private static IEnumerable<FolderDto> OrderParentsFirst(List<FolderDto> folders)
    {
        HashSet<Guid> ids = folders.Select(f => f.Id).ToHashSet();
        // A folder whose ParentId is null or points outside the export is treated as a root.
        var byParent = folders.ToLookup(f => f.ParentId is { } p && ids.Contains(p) ? p : (Guid?)null);
        // Folders reachable only through a cycle (A under B, B under A) have no root to start from
        // and are never yielded, so they are not imported.
        var queue = new Queue<FolderDto>(byParent[null]);
        var seen = new HashSet<Guid>();
        while (queue.Count > 0)
        {
            FolderDto folder = queue.Dequeue();
            // Skips a folder already yielded, which covers repeated ids and cycles reached from a
            // root.
            if (!seen.Add(folder.Id))
            {
                continue; // protège contre les cycles dans un export altéré
            }
            yield return folder;
            foreach (FolderDto child in byParent[folder.Id])
            {
                queue.Enqueue(child);
            }
        }
    }

    /// <summary>
    /// Only the theme and the vault auto-lock delay are exported; the theme is omitted when unset.
    /// </summary>
    private async Task<Dictionary<string, string>> ReadSettingsAsync(CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, string>();
        string? theme = await settings.GetAsync(SettingKeys.Theme, cancellationToken).ConfigureAwait(false);
        if (theme is not null)
        {
            result[ExportFormat.ThemeSetting] = theme;
        }

        if (vault.State != VaultState.NotConfigured)
        {
            // Invariant culture keeps the number parseable on import whatever the machine's
            // locale.
            result[ExportFormat.AutoLockSetting] = vault.AutoLockMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return result;
    }

    private async Task<EncryptedBlockDto> EncryptCredentialsAsync(char[] password, CancellationToken cancellationToken)
    {
        if (vault.State != VaultState.Unlocked)
        {
            throw new ConfigurationTransferException("Déverrouillez le coffre-fort pour exporter les identifiants.");
        }

        // The export password goes through the master password policy; any violation gives the
        // single message below.
        if (password is null || MasterPasswordPolicy.Validate(password) is { Count: > 0 })
        {
            throw new ConfigurationTransferException("Le mot de passe d'export doit contenir au moins 7 caractères.");
        }

        var payload = new List<CredentialDto>();
        foreach (CredentialSummary summary in await vault.GetCredentialsAsync(cancellationToken).ConfigureAwait(false))
        {
            using ResolvedCredential? resolved = await credentials.GetCredentialAsync(summary.Id, cancellationToken).ConfigureAwait(false);
            if (resolved is null)
            {
                continue;
            }

            // An SSH private key is exported as its raw bytes; any other kind exports its password
            // encoded as UTF-8.
            byte[]? secret = summary.Kind == CredentialKind.SshPrivateKey ? resolved.PrivateKey.ToArray() : Utf8(resolved.Password);
            byte[]? passphrase = resolved.Passphrase.IsEmpty ? null : Utf8(resolved.Passphrase);
            try
            {
                payload.Add(new CredentialDto(
                    summary.Id, summary.Name, summary.Kind.ToString(), summary.Username, summary.Domain,
                    secret is { Length: > 0 } ? Convert.ToBase64String(secret) : null,
                    passphrase is null ? null : Convert.ToBase64String(passphrase)));
            }
            finally
            {
                // Clears the temporary byte copies once they have been Base64-encoded into the
                // payload.
                SensitiveData.Wipe(secret);
                SensitiveData.Wipe(passphrase);
            }
        }

        // A fresh salt for each export means the same password gives a different key every time.
        byte[] salt = MasterKeyDerivation.GenerateSalt();
        // Key derivation runs on the thread pool; the token only prevents it from starting.
        byte[] key = await Task.Run(() => MasterKeyDerivation.DeriveKey(password, salt, KdfIterations), cancellationToken).ConfigureAwait(false);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(payload, ExportFormat.Json);
        try
        {
            // The same associated data must be supplied when decrypting, so the blob only decrypts
            // in this export context.
            byte[] blob = AesGcmSecretCipher.Encrypt(json, key, ExportFormat.CredentialsAssociatedData);
            // The KDF name, iteration count and salt are stored so the import can derive the same
            // key again.
            return new EncryptedBlockDto(
                ExportFormat.Kdf, KdfIterations, Convert.ToBase64String(salt), Convert.ToBase64String(blob), payload.Count);
        }
        finally
        {
            SensitiveData.Wipe(key);
            SensitiveData.Wipe(json);
        }
    }

    private static List<DecryptedCredential> DecryptCredentials(EncryptedBlockDto block, char[] password)
    {
        if (password is null || password.Length == 0)
        {
            throw new ConfigurationTransferException("Saisissez le mot de passe d'export pour importer les identifiants.");
        }

        // The iteration count comes from the file, so it is limited to between 100,000 and
        // 10,000,000 to bound the derivation cost a file can request.
        if (block.Kdf != ExportFormat.Kdf || block.Iterations < 100_000 || block.Iterations > 10_000_000)
        {
            throw new ConfigurationTransferException("Paramètres de chiffrement de l'export non pris en charge.");
        }

        byte[]? key = null;
        byte[]? json = null;
        try
        {
            // A wrong password or altered data shows up as a CryptographicException, which is
            // mapped to the message below; invalid Base64 gives a FormatException.
            key = MasterKeyDerivation.DeriveKey(password, Convert.FromBase64String(block.Salt), block.Iterations);
            json = AesGcmSecretCipher.Decrypt(Convert.FromBase64String(block.Data), key, ExportFormat.CredentialsAssociatedData);
            // A JSON null gives an empty list; an unknown or undefined kind falls back to
            // Password.
            var dtos = JsonSerializer.Deserialize<List<CredentialDto>>(json, ExportFormat.Json) ?? [];
            return dtos.Select(c => new DecryptedCredential(c.Id, new CredentialDraft
            {
                Name = c.Name,
                Kind = Enum.TryParse(c.Kind, out CredentialKind kind) && Enum.IsDefined(kind) ? kind : CredentialKind.Password,
                Username = c.Username,
                Domain = c.Domain,
                Secret = c.Secret is null ? [] : Convert.FromBase64String(c.Secret),
                Passphrase = c.Passphrase is null ? null : Convert.FromBase64String(c.Passphrase),
            })).ToList();
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            throw new ConfigurationTransferException("Mot de passe d'export incorrect (ou fichier altéré).", ex);
        }
        catch (FormatException ex)
        {
            throw new ConfigurationTransferException("Le bloc d'identifiants de l'export est corrompu.", ex);
        }
        finally
        {
            SensitiveData.Wipe(key);
            SensitiveData.Wipe(json);
        }
    }

    /// <summary>
    /// The array has exactly the encoded length, so wiping it clears every byte of the secret.
    /// </summary>
    private static byte[] Utf8(ReadOnlySpan<char> chars)
    {
        var bytes = new byte[System.Text.Encoding.UTF8.GetByteCount(chars)];
        System.Text.Encoding.UTF8.GetBytes(chars, bytes);
        return bytes;
    }

    /// <summary>
    /// Clears each decrypted secret and passphrase in place; the drafts stay in the list.
    /// </summary>
    private static void WipeAll(List<DecryptedCredential> list)
    {
        foreach (DecryptedCredential credential in list)
        {
            SensitiveData.Wipe(credential.Draft.Secret);
            SensitiveData.Wipe(credential.Draft.Passphrase);
        }
    }

    /// <summary>
    /// Keeps the exported id next to the draft so connections can be remapped to the id the vault
    /// assigns.
    /// </summary>
    private sealed record DecryptedCredential(Guid Id, CredentialDraft Draft);
}
