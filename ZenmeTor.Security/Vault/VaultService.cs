/*
 * Keeps a credential vault whose random 32-byte key lives in memory only while the vault is
 * unlocked, and uses that key to encrypt and decrypt stored credential secrets and password
 * history. Setup either wraps the key with a master-password-derived key and then with the key
 * protector, or protects it with the key protector alone. Lifecycle calls, unlocking and
 * credential operations all share the `_gate` lock around `_key` and the activity timestamp. A
 * timer from `InitializeAsync` drives `CheckAutoLock`, which calls `Lock` once inactivity passes
 * the configured minutes. Decrypted buffers and caller-supplied passwords are wiped in `finally`
 * blocks once used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Security;
using ZenmeTor.Security.Cryptography;

namespace ZenmeTor.Security.Vault;

public sealed class VaultService : IVaultService, ICredentialProvider, IDisposable
{
    /// <summary>
    /// Stored as the record's algorithm tag for password-protected vaults; `UnwrapAsync` refuses
    /// any record whose tag differs.
    /// </summary>
    public const string KdfAlgorithmName = "PBKDF2-HMAC-SHA256";
    // Coffre-fort « sans mot de passe maître » : la clé du coffre est protégée uniquement par DPAPI (compte Windows)
    public const string NoMasterPasswordAlgorithm = "WINDOWS-DPAPI-ONLY";
    /// <summary>
    /// Compared against array `Length`, so the limit is 65536 bytes for a secret and 65536 chars
    /// for a passphrase.
    /// </summary>
    private const int MaxSecretSize = 64 * 1024;
    /// <summary>
    /// Fixed label authenticated with the wrapped vault key; `WrapAsync` and `UnwrapAsync` must
    /// pass the same bytes or the GCM tag fails.
    /// </summary>
    private static readonly byte[] KeyWrapAssociatedData = "NexusRemote.Vault.Key.v1"u8.ToArray();

    private readonly IVaultRepository _repository;
    private readonly IKeyProtector _keyProtector;
    private readonly TimeProvider _time;
    private readonly ILogger<VaultService> _logger;
    private readonly VaultOptions _options;
    /// <summary>
    /// Guards `_key`, `_lastActivityUtc` and several `_vault` writes, so `Lock` cannot wipe the key
    /// while another thread is encrypting or decrypting with it.
    /// </summary>
    private readonly Lock _gate = new();

    private VaultRecord? _vault;
    private byte[]? _key; // clé du coffre (AES-256), épinglée en mémoire, effacée au verrouillage
    /// <summary>
    /// Refreshed by every successful key use and by `NotifyActivity`; `CheckAutoLock` measures
    /// inactivity from it.
    /// </summary>
    private DateTime _lastActivityUtc;
    /// <summary>
    /// Counts consecutive wrong master passwords in `UnlockAsync`; reset on success and by
    /// `ResetAsync`, and used to size the retry delay.
    /// </summary>
    private int _failedAttempts;
    /// <summary>
    /// Created once by `InitializeAsync` and released by `Dispose`.
    /// </summary>
    private ITimer? _timer;

    public VaultService(
        IVaultRepository repository,
        IKeyProtector keyProtector,
        TimeProvider timeProvider,
        ILogger<VaultService> logger,
        VaultOptions? options = null)
    {
        _repository = repository;
        _keyProtector = keyProtector;
        _time = timeProvider;
        _logger = logger;
        _options = options ?? new VaultOptions();
    }

    public event EventHandler? StateChanged;

    /// <summary>
    /// Derived on each read: no record gives `NotConfigured`, a record without a key in memory
    /// gives `Locked`, otherwise `Unlocked`.
    /// </summary>
    public VaultState State
    {
        get
        {
            lock (_gate)
            {
                if (_vault is null)
                {
                    return VaultState.NotConfigured;
                }

                return _key is null ? VaultState.Locked : VaultState.Unlocked;
            }
        }
    }

    /// <summary>
    /// Before a vault exists this reports the options default, the same value a newly created
    /// record receives.
    /// </summary>
    public int AutoLockMinutes => _vault?.AutoLockMinutes ?? _options.DefaultAutoLockMinutes;

    /// <summary>Coffre protégé par un mot de passe maître (faux pour un coffre « sans mot de passe maître »).</summary>
    public bool HasMasterPassword => _vault is { KdfAlgorithm: not NoMasterPasswordAlgorithm };

    /// <summary>
    /// False when no vault is loaded, so an unconfigured service takes the master-password paths.
    /// </summary>
    private bool IsWindowsOnly => _vault?.KdfAlgorithm == NoMasterPasswordAlgorithm;

    public bool IsAvailable => State == VaultState.Unlocked;

    /// <summary>
    /// Must run before other calls that need `_vault`; until then the service reports
    /// `NotConfigured` even if a record is stored.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        _vault = await _repository.GetVaultAsync(cancellationToken);
        // The null check keeps repeated initialization from creating a second auto-lock timer.
        if (_timer is null)
        {
            _timer = _time.CreateTimer(_ => CheckAutoLock(), null, _options.AutoLockCheckInterval, _options.AutoLockCheckInterval);
        }

        if (IsWindowsOnly)
        {
            // Pas de mot de passe maître : le coffre s'ouvre tout seul avec la session Windows
            try
            {
                UnlockWithWindowsAccount();
            }
            catch (InvalidOperationException exception)
            {
                // Coffre créé sur une autre session/machine : il restera verrouillé, on n'empêche pas le démarrage pour autant
                _logger.LogError(exception, "Ouverture automatique du coffre-fort impossible");
            }
        }

        // Raised even when nothing changed, so listeners can read the initial state after loading.
        RaiseStateChanged();
    }

    /// <summary>
    /// Builds a password-protected vault: policy check, random key, slow wrap, persistence, then
    /// in-memory unlock. The password array is wiped on every exit path, including thrown errors.
    /// </summary>
    public async Task CreateAsync(char[] masterPassword, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(masterPassword);
        try
        {
            if (_vault is not null)
            {
                throw new InvalidOperationException("Le coffre-fort est déjà configuré.");
            }

            var violations = MasterPasswordPolicy.Validate(masterPassword);
            if (violations.Count > 0)
            {
                throw new ArgumentException(string.Join(Environment.NewLine, violations), nameof(masterPassword));
            }

            var salt = MasterKeyDerivation.GenerateSalt();
            var iterations = _options.KdfIterations;

            // Clé du coffre (aléatoire) ; la dérivation du mot de passe maître est lente, on l'exécute hors thread UI
            var vaultKey = AllocatePinnedKey();
            RandomNumberGenerator.Fill(vaultKey);

            // The salt and iteration count are stored in the record so `UnwrapAsync` can re-derive
            // the same key even if the options change later.
            var wrappedKey = await WrapAsync(vaultKey, masterPassword, salt, iterations, cancellationToken);
            var record = new VaultRecord(KdfAlgorithmName, iterations, salt, wrappedKey, _options.DefaultAutoLockMinutes);

            // In-memory state is set only after the save returns, so a failed save leaves the
            // service `NotConfigured`.
            await _repository.SaveVaultAsync(record, cancellationToken);

            lock (_gate)
            {
                _vault = record;
                // The pinned key buffer now belongs to the service and is wiped by `Lock` or
                // `ResetAsync`.
                _key = vaultKey;
                _lastActivityUtc = Now();
            }

            _logger.LogInformation("Coffre-fort créé ({Kdf}, {Iterations} itérations)", KdfAlgorithmName, iterations);
            RaiseStateChanged();
        }
        finally
        {
            SensitiveData.Wipe(masterPassword);
        }
    }

    /// <summary>
    /// Returns false only for a wrong master password; a missing vault, an unsupported algorithm or
    /// a key protector failure throw instead.
    /// </summary>
    public async Task<bool> UnlockAsync(char[] masterPassword, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(masterPassword);
        try
        {
            var vault = _vault ?? throw new InvalidOperationException("Le coffre-fort n'est pas configuré.");
            // Calling again while unlocked returns true without checking the password.
            if (State == VaultState.Unlocked)
            {
                return true;
            }

            if (IsWindowsOnly)
            {
                // Coffre « sans mot de passe maître » : le compte Windows suffit
                UnlockWithWindowsAccount();
                RaiseStateChanged();
                return true;
            }

            // Temporisation progressive après plusieurs échecs (limite le brute-force local)
            if (_failedAttempts > 0)
            {
                // Waits one second per previous failure, capped at five: after the 1st failure the
                // next try waits 1 s, after the 7th it waits 5 s.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(_failedAttempts, 5)), _time, cancellationToken);
            }

            // Null means the GCM tag did not validate with the derived key, which is treated as a
            // wrong password.
            var vaultKey = await UnwrapAsync(vault, masterPassword, cancellationToken);
            if (vaultKey is null)
            {
                _failedAttempts++;
                _logger.LogWarning("Échec de déverrouillage du coffre-fort (tentative {Attempt})", _failedAttempts);
                return false;
            }

            lock (_gate)
            {
                _key = vaultKey;
                _lastActivityUtc = Now();
            }

            // Reset happens only after a successful unlock.
            _failedAttempts = 0;
            _logger.LogInformation("Coffre-fort déverrouillé");
            RaiseStateChanged();
            return true;
        }
        finally
        {
            SensitiveData.Wipe(masterPassword);
        }
    }

    /// <summary>
    /// Vaults without a master password return at once and stay open, which also keeps auto-lock
    /// and `Dispose` from locking them.
    /// </summary>
    public void Lock()
    {
        if (IsWindowsOnly)
        {
            return; // pas de mot de passe maître : rien à « verrouiller », l'ouverture appartient à la session Windows
        }

        bool wasUnlocked;
        lock (_gate)
        {
            wasUnlocked = _key is not null;
            // The key bytes are wiped before the reference is dropped, so no copy lingers in the
            // pinned buffer.
            SensitiveData.Wipe(_key);
            _key = null;
        }

        if (wasUnlocked)
        {
            _logger.LogInformation("Coffre-fort verrouillé");
            RaiseStateChanged();
        }
    }

    public void NotifyActivity()
    {
        lock (_gate)
        {
            _lastActivityUtc = Now();
        }
    }

    /// <summary>
    /// Called by the timer; the decision is taken under the gate, and `Lock` runs outside it so
    /// logging and event handlers don't hold the lock.
    /// </summary>
    public void CheckAutoLock()
    {
        bool shouldLock;
        lock (_gate)
        {
            var minutes = _vault?.AutoLockMinutes ?? 0;
            // With 15 minutes set and the last activity 15 minutes ago, 15 ≥ 15 triggers a lock; a
            // setting of 0 never locks.
            shouldLock = _key is not null && minutes > 0 && Now() - _lastActivityUtc >= TimeSpan.FromMinutes(minutes);
        }

        if (shouldLock)
        {
            _logger.LogInformation("Verrouillage automatique du coffre-fort après inactivité");
            Lock();
        }
    }

    /// <summary>
    /// Re-wraps the same vault key under a new password, so stored credentials need no
    /// re-encryption. Returns false if the current password is wrong; both password arrays are
    /// wiped on exit.
    /// </summary>
    public async Task<bool> ChangeMasterPasswordAsync(char[] currentPassword, char[] newPassword, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(currentPassword);
        ArgumentNullException.ThrowIfNull(newPassword);
        try
        {
            var vault = _vault ?? throw new InvalidOperationException("Le coffre-fort n'est pas configuré.");
            if (IsWindowsOnly)
            {
                throw new InvalidOperationException("Le coffre-fort n'a pas de mot de passe maître : utilisez « Définir un mot de passe maître ».");
            }

            // The new password is checked before the current one, so a policy violation throws
            // without spending a key derivation.
            var violations = MasterPasswordPolicy.Validate(newPassword);
            if (violations.Count > 0)
            {
                throw new ArgumentException(string.Join(Environment.NewLine, violations), nameof(newPassword));
            }

            // The unwrapped key is a separate pinned copy; the in-memory `_key` is neither read
            // nor replaced here.
            var vaultKey = await UnwrapAsync(vault, currentPassword, cancellationToken);
            if (vaultKey is null)
            {
                return false;
            }

            try
            {
                var salt = MasterKeyDerivation.GenerateSalt();
                // A fresh salt is generated for each change rather than reusing the old one.
                var wrapped = await WrapAsync(vaultKey, newPassword, salt, _options.KdfIterations, cancellationToken);
                var updated = vault with
                {
                    KdfAlgorithm = KdfAlgorithmName,
                    KdfIterations = _options.KdfIterations,
                    KdfSalt = salt,
                    WrappedVaultKey = wrapped
                };
                await _repository.SaveVaultAsync(updated, cancellationToken);
                // Updated only after a successful save, so a failed save leaves the old record,
                // and the old password, in effect.
                _vault = updated;
                _logger.LogInformation("Mot de passe maître modifié");
                return true;
            }
            finally
            {
                // Wipes the temporary copy of the key; the vault's lock state is untouched.
                SensitiveData.Wipe(vaultKey);
            }
        }
        finally
        {
            SensitiveData.Wipe(currentPassword);
            SensitiveData.Wipe(newPassword);
        }
    }

    /// <summary>
    /// Creates a vault that unlocks with the key protector alone and leaves it open at once.
    /// </summary>
    public async Task CreateWithoutMasterPasswordAsync(CancellationToken cancellationToken)
    {
        if (_vault is not null)
        {
            throw new InvalidOperationException("Le coffre-fort est déjà configuré.");
        }

        var vaultKey = AllocatePinnedKey();
        RandomNumberGenerator.Fill(vaultKey);
        // Zero iterations and an empty salt mark the record as having no derivation; the key is
        // passed straight to the key protector.
        var record = new VaultRecord(NoMasterPasswordAlgorithm, 0, [], _keyProtector.Protect(vaultKey), _options.DefaultAutoLockMinutes);

        await _repository.SaveVaultAsync(record, cancellationToken);
        lock (_gate)
        {
            _vault = record;
            _key = vaultKey;
            _lastActivityUtc = Now();
        }

        _logger.LogWarning("Coffre-fort créé SANS mot de passe maître : clé protégée par le compte Windows uniquement");
        RaiseStateChanged();
    }

    /// <summary>
    /// Switches a vault without a master password to password protection using the same vault key,
    /// so stored credentials stay readable.
    /// </summary>
    public async Task SetMasterPasswordAsync(char[] newPassword, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(newPassword);
        try
        {
            var vault = _vault ?? throw new InvalidOperationException("Le coffre-fort n'est pas configuré.");
            if (!IsWindowsOnly)
            {
                throw new InvalidOperationException("Le coffre-fort a déjà un mot de passe maître : utilisez « Changer le mot de passe maître ».");
            }

            var violations = MasterPasswordPolicy.Validate(newPassword);
            if (violations.Count > 0)
            {
                throw new ArgumentException(string.Join(Environment.NewLine, violations), nameof(newPassword));
            }

            // On a besoin de la clé : le coffre sans mot de passe maître est déjà ouvert (DPAPI) ; par sécurité on déverrouille si besoin
            if (State != VaultState.Unlocked)
            {
                // Can throw if the key protector cannot open the record; the `finally` below still
                // wipes `newPassword`.
                UnlockWithWindowsAccount();
            }

            byte[] vaultKey;
            lock (_gate)
            {
                // Copies the key so wiping the copy after wrapping leaves the live `_key` intact
                // and the vault unlocked.
                vaultKey = _key!.ToArray();
            }

            try
            {
                var salt = MasterKeyDerivation.GenerateSalt();
                var wrapped = await WrapAsync(vaultKey, newPassword, salt, _options.KdfIterations, cancellationToken);
                var updated = vault with
                {
                    KdfAlgorithm = KdfAlgorithmName,
                    KdfIterations = _options.KdfIterations,
                    KdfSalt = salt,
                    WrappedVaultKey = wrapped
                };
                await _repository.SaveVaultAsync(updated, cancellationToken);
                // The new record replaces the old one only after persistence succeeds.
                _vault = updated;
            }
            finally
            {
                SensitiveData.Wipe(vaultKey);
            }

            _logger.LogInformation("Mot de passe maître défini");
            RaiseStateChanged();
        }
        finally
        {
            SensitiveData.Wipe(newPassword);
        }
    }

    /// <summary>
    /// Returns true with no password check when the vault already has no master password, false
    /// when the password is wrong.
    /// </summary>
    public async Task<bool> RemoveMasterPasswordAsync(char[] currentPassword, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(currentPassword);
        try
        {
            var vault = _vault ?? throw new InvalidOperationException("Le coffre-fort n'est pas configuré.");
            if (IsWindowsOnly)
            {
                return true; // déjà sans mot de passe maître
            }

            var vaultKey = await UnwrapAsync(vault, currentPassword, cancellationToken);
            if (vaultKey is null)
            {
                return false;
            }

            // The vault key is handed to the key protector alone, dropping the derivation
            // parameters.
            var updated = vault with
            {
                KdfAlgorithm = NoMasterPasswordAlgorithm,
                KdfIterations = 0,
                KdfSalt = [],
                WrappedVaultKey = _keyProtector.Protect(vaultKey)
            };
            await _repository.SaveVaultAsync(updated, cancellationToken);
            lock (_gate)
            {
                // Any key already in memory is wiped and replaced by the unwrapped copy, leaving
                // the vault unlocked.
                SensitiveData.Wipe(_key);
                _vault = updated;
                _key = vaultKey;
                _lastActivityUtc = Now();
            }

            _logger.LogWarning("Mot de passe maître supprimé : clé du coffre protégée par le compte Windows uniquement");
            RaiseStateChanged();
            return true;
        }
        finally
        {
            SensitiveData.Wipe(currentPassword);
        }
    }

    public async Task SetAutoLockMinutesAsync(int minutes, CancellationToken cancellationToken)
    {
        var vault = _vault ?? throw new InvalidOperationException("Le coffre-fort n'est pas configuré.");
        // Out-of-range input is clamped rather than rejected: 2000 becomes 1440 (one day) and -5
        // becomes 0, which disables auto-lock.
        var updated = vault with { AutoLockMinutes = Math.Clamp(minutes, 0, 1440) };
        await _repository.SaveVaultAsync(updated, cancellationToken);
        _vault = updated;
        RaiseStateChanged();
    }

    /// <summary>
    /// Deletes stored data first, then clears the in-memory key and record, leaving the service
    /// `NotConfigured`.
    /// </summary>
    public async Task ResetAsync(CancellationToken cancellationToken)
    {
        // Suppression définitive : les identifiants et le mot de passe maître ne peuvent plus être récupérés
        await _repository.DeleteAllAsync(cancellationToken);
        lock (_gate)
        {
            SensitiveData.Wipe(_key);
            _key = null;
            _vault = null;
        }

        _failedAttempts = 0;
        _logger.LogWarning("Coffre-fort réinitialisé : identifiants et mot de passe maître supprimés");
        RaiseStateChanged();
    }

    /// <summary>
    /// Reads metadata only and needs no key, so it works while the vault is locked; names are
    /// sorted case-insensitively under the current culture.
    /// </summary>
    public async Task<IReadOnlyList<CredentialSummary>> GetCredentialsAsync(CancellationToken cancellationToken)
    {
        var records = await _repository.GetCredentialsAsync(cancellationToken);
        return records
            .Select(r => new CredentialSummary(
                r.Id,
                r.Name,
                r.Kind,
                r.Username,
                r.Domain,
                r.EncryptedPassphrase is not null,
                r.UsedByConnections,
                r.ModifiedUtc))
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Creates a credential when `draft.Id` is null, otherwise updates it. A null `Secret` keeps
    /// the stored secret, a null `Passphrase` keeps the stored one, and an empty `Passphrase`
    /// removes it. The draft's secret buffers are wiped on exit.
    /// </summary>
    public async Task<Guid> SaveCredentialAsync(CredentialDraft draft, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        try
        {
            ValidateDraft(draft);
            var id = draft.Id ?? Guid.NewGuid();
            // For an update, the record must still exist; a stale id throws instead of silently
            // creating a new entry.
            var existing = draft.Id is null ? null : await _repository.GetCredentialAsync(draft.Id.Value, cancellationToken);
            if (draft.Id is not null && existing is null)
            {
                throw new InvalidOperationException("L'identifiant n'existe plus.");
            }

            // Reusing an existing envelope is allowed only when the kind is unchanged, because the
            // envelope's meaning depends on the kind.
            if (draft.Secret is null && (existing is null || existing.Kind != draft.Kind))
            {
                throw new ArgumentException("Le secret est obligatoire pour un nouvel identifiant ou un changement de type.", nameof(draft));
            }

            CredentialHistoryRecord? replaced = null;
            var modified = Now();
            byte[]? secretEnvelope;
            byte[]? passphraseEnvelope;
            lock (_gate)
            {
                // Holding the gate for all encryption steps keeps the key from being wiped halfway
                // through.
                var key = _key ?? throw new InvalidOperationException("Le coffre-fort est verrouillé.");
                // Changement réel du mot de passe : l'ancienne valeur est conservée dans l'historique
                if (draft.Secret is not null && existing is not null && existing.Kind == CredentialKind.Password && existing.EncryptedSecret is not null)
                {
                    var previous = AesGcmSecretCipher.Decrypt(existing.EncryptedSecret, key, AssociatedData(existing.Id, "secret"));
                    try
                    {
                        // Only a secret that actually differs creates a history entry; resaving
                        // the same password adds nothing.
                        if (!CryptographicOperations.FixedTimeEquals(previous, draft.Secret))
                        {
                            var historyId = Guid.NewGuid();
                            // The old password is re-encrypted with history associated data tied
                            // to the new history id, so it cannot be swapped with the live secret
                            // envelope.
                            replaced = new CredentialHistoryRecord(
                                historyId,
                                existing.Id,
                                existing.Username,
                                AesGcmSecretCipher.Encrypt(previous, key, HistoryAssociatedData(historyId, existing.Id)),
                                modified);
                        }
                    }
                    finally
                    {
                        SensitiveData.Wipe(previous);
                    }
                }

                // The associated data uses `id`, which equals `existing.Id` on updates, so a
                // reused envelope still authenticates on later reads.
                secretEnvelope = draft.Secret is null
                    ? existing!.EncryptedSecret
                    : AesGcmSecretCipher.Encrypt(draft.Secret, key, AssociatedData(id, "secret"));
                passphraseEnvelope = draft.Passphrase is null
                    ? existing?.EncryptedPassphrase
                    : draft.Passphrase.Length == 0
                        ? null
                        : AesGcmSecretCipher.Encrypt(draft.Passphrase, key, AssociatedData(id, "passphrase"));
                _lastActivityUtc = Now();
            }

            // Un mot de passe de compte n'a pas de passphrase associée
            if (draft.Kind != CredentialKind.SshPrivateKey)
            {
                // Applied after encryption, so a passphrase supplied for a password credential is
                // encrypted and then discarded.
                passphraseEnvelope = null;
            }

            // `CreatedUtc` is kept from the existing record; a new credential gets the same
            // instant for created and modified.
            var record = new CredentialRecord(
                id,
                draft.Name.Trim(),
                draft.Kind,
                Clean(draft.Username),
                Clean(draft.Domain),
                secretEnvelope,
                passphraseEnvelope,
                existing?.CreatedUtc ?? modified,
                modified,
                0);

            // The replaced entry, if any, is saved together with the credential. The history limit
            // is passed to the repository with it.
            await _repository.SaveCredentialAsync(record, cancellationToken, replaced, IVaultService.PasswordHistoryLimit);
            // The log records the id and kind but never the secret.
            _logger.LogInformation("Identifiant {CredentialId} enregistré ({Kind}){History}", id, draft.Kind, replaced is null ? string.Empty : " ; ancien mot de passe conservé dans l'historique");
            return id;
        }
        finally
        {
            // Wipes the caller's arrays, so the draft's secret buffers cannot be reused after this
            // call.
            SensitiveData.Wipe(draft.Secret);
            SensitiveData.Wipe(draft.Passphrase);
        }
    }

    public async Task DeleteCredentialAsync(Guid id, CancellationToken cancellationToken)
    {
        await _repository.DeleteCredentialAsync(id, cancellationToken);
        _logger.LogInformation("Identifiant {CredentialId} supprimé", id);
    }

    /// <summary>
    /// Returns null for an unknown id, throws when locked, and turns decryption failures into
    /// `InvalidOperationException`. SSH keys come back as bytes with a char passphrase; other kinds
    /// come back as a char password.
    /// </summary>
    public async Task<ResolvedCredential?> GetCredentialAsync(Guid credentialId, CancellationToken cancellationToken)
    {
        var record = await _repository.GetCredentialAsync(credentialId, cancellationToken);
        if (record is null)
        {
            return null;
        }

        byte[]? secret = null;
        byte[]? passphrase = null;
        try
        {
            lock (_gate)
            {
                var key = _key ?? throw new InvalidOperationException("Le coffre-fort est verrouillé.");
                if (record.EncryptedSecret is not null)
                {
                    secret = AesGcmSecretCipher.Decrypt(record.EncryptedSecret, key, AssociatedData(record.Id, "secret"));
                }

                if (record.EncryptedPassphrase is not null)
                {
                    passphrase = AesGcmSecretCipher.Decrypt(record.EncryptedPassphrase, key, AssociatedData(record.Id, "passphrase"));
                }

                _lastActivityUtc = Now();
            }

            // The returned values are fresh arrays (`ToArray`, `GetChars`) because the decrypted
            // buffers are wiped in `finally` before the caller uses them.
            return record.Kind == CredentialKind.SshPrivateKey
                ? new ResolvedCredential(record.Kind, record.Username, record.Domain, null, secret?.ToArray(), passphrase is null ? null : Encoding.UTF8.GetChars(passphrase))
                : new ResolvedCredential(record.Kind, record.Username, record.Domain, secret is null ? null : Encoding.UTF8.GetChars(secret), null, null);
        }
        catch (CryptographicException exception)
        {
            // Authentication failure here means the envelope or its associated data does not
            // match, for example a record moved to another id.
            _logger.LogError(exception, "Identifiant {CredentialId} illisible (données altérées ?)", credentialId);
            throw new InvalidOperationException("L'identifiant stocké est illisible ou a été altéré.", exception);
        }
        finally
        {
            SensitiveData.Wipe(secret);
            SensitiveData.Wipe(passphrase);
        }
    }

    /// <summary>
    /// Returns ids, usernames and replacement times only; no history entry is decrypted.
    /// </summary>
    public async Task<IReadOnlyList<PasswordHistoryEntry>> GetPasswordHistoryAsync(Guid credentialId, CancellationToken cancellationToken)
    {
        var records = await _repository.GetHistoryAsync(credentialId, cancellationToken);
        return records.Select(h => new PasswordHistoryEntry(h.Id, h.Username, h.ReplacedUtc)).ToArray();
    }

    /// <summary>
    /// Only password credentials can be revealed; the caller owns and should wipe the returned
    /// chars.
    /// </summary>
    public async Task<char[]> RevealPasswordAsync(Guid credentialId, CancellationToken cancellationToken)
    {
        var record = await _repository.GetCredentialAsync(credentialId, cancellationToken)
            ?? throw new InvalidOperationException("L'identifiant n'existe plus.");
        if (record.Kind != CredentialKind.Password || record.EncryptedSecret is null)
        {
            throw new InvalidOperationException("Seuls les mots de passe peuvent être affichés.");
        }

        // The purpose must match the one used by `SaveCredentialAsync`, or GCM authentication
        // fails.
        var password = Decrypt(record.EncryptedSecret, AssociatedData(record.Id, "secret"), credentialId);
        _logger.LogInformation("Mot de passe de l'identifiant {CredentialId} affiché ou copié", credentialId);
        return password;
    }

    /// <summary>
    /// The history id and parent credential id are both part of the associated data, so the entry
    /// decrypts only under the parent it was saved with.
    /// </summary>
    public async Task<char[]> RevealHistoryPasswordAsync(Guid historyId, CancellationToken cancellationToken)
    {
        var entry = await _repository.GetHistoryEntryAsync(historyId, cancellationToken)
            ?? throw new InvalidOperationException("Cette entrée d'historique n'existe plus.");
        var password = Decrypt(entry.EncryptedSecret, HistoryAssociatedData(entry.Id, entry.CredentialId), entry.CredentialId);
        _logger.LogInformation("Ancien mot de passe de l'identifiant {CredentialId} affiché ou copié", entry.CredentialId);
        return password;
    }

    /// <summary>
    /// Restores by saving through `SaveCredentialAsync`, so the password being replaced enters
    /// history itself if it differs.
    /// </summary>
    public async Task RestorePasswordAsync(Guid historyId, CancellationToken cancellationToken)
    {
        var entry = await _repository.GetHistoryEntryAsync(historyId, cancellationToken)
            ?? throw new InvalidOperationException("Cette entrée d'historique n'existe plus.");
        var credential = await _repository.GetCredentialAsync(entry.CredentialId, cancellationToken)
            ?? throw new InvalidOperationException("L'identifiant n'existe plus.");
        if (credential.Kind != CredentialKind.Password)
        {
            throw new InvalidOperationException("Seuls les mots de passe peuvent être restaurés.");
        }

        var password = Decrypt(entry.EncryptedSecret, HistoryAssociatedData(entry.Id, entry.CredentialId), entry.CredentialId);
        // Encoded back to UTF-8 bytes, the form `SaveCredentialAsync` encrypts; the char copy is
        // wiped right away.
        var secret = Encoding.UTF8.GetBytes(password);
        SensitiveData.Wipe(password);

        // `Passphrase` is left null, which keeps the stored value, and `SaveCredentialAsync` then
        // drops it because the kind is Password.
        await SaveCredentialAsync(new CredentialDraft
        {
            Id = credential.Id,
            Name = credential.Name,
            Kind = credential.Kind,
            Username = credential.Username,
            Domain = credential.Domain,
            Secret = secret
        }, cancellationToken);
        _logger.LogInformation("Ancien mot de passe restauré pour l'identifiant {CredentialId}", credential.Id);
    }

    /// <summary>
    /// Works on the repository alone and needs no vault key.
    /// </summary>
    public async Task ClearPasswordHistoryAsync(Guid credentialId, CancellationToken cancellationToken)
    {
        await _repository.ClearHistoryAsync(credentialId, cancellationToken);
        _logger.LogInformation("Historique des mots de passe effacé pour l'identifiant {CredentialId}", credentialId);
    }

    /// <summary>
    /// Stops the timer before locking so no auto-lock check runs against a disposed service; vaults
    /// without a master password are not locked by `Lock`.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        Lock();
    }

    // Données authentifiées pour les enveloppes de secrets des identifiants
    private static byte[] AssociatedData(Guid credentialId, string purpose)
    {
        // The GUID's 16 bytes are followed by the purpose in UTF-8: "secret" gives 22 bytes and
        // "passphrase" gives 26, so a secret envelope cannot pass as a passphrase.
        var id = credentialId.ToByteArray();
        var tag = Encoding.UTF8.GetBytes(purpose);
        var result = new byte[id.Length + tag.Length];
        id.CopyTo(result, 0);
        tag.CopyTo(result, id.Length);
        return result;
    }

    // Lie explicitement la ligne d'historique et son identifiant parent
    private static byte[] HistoryAssociatedData(Guid historyId, Guid credentialId)
    {
        // Concatenates 16 bytes of history id, 16 bytes of credential id and the 7-byte "history"
        // label, 39 bytes in all.
        var history = historyId.ToByteArray();
        var credential = credentialId.ToByteArray();
        var purpose = "history"u8;
        var result = new byte[history.Length + credential.Length + purpose.Length];
        history.CopyTo(result, 0);
        credential.CopyTo(result, history.Length);
        purpose.CopyTo(result.AsSpan(history.Length + credential.Length));
        return result;
    }

    // Déchiffre un mot de passe (à effacer après usage) ; l'horodatage d'inactivité est mis à jour
    private char[] Decrypt(byte[] envelope, byte[] associatedData, Guid credentialId)
    {
        // Shared by the reveal and restore paths; the key is used under the gate, and the
        // plaintext bytes are wiped once turned into chars.
        byte[]? plain = null;
        try
        {
            lock (_gate)
            {
                var key = _key ?? throw new InvalidOperationException("Le coffre-fort est verrouillé.");
                plain = AesGcmSecretCipher.Decrypt(envelope, key, associatedData);
                _lastActivityUtc = Now();
            }

            // Runs before `finally`, so the char array is built before `plain` is wiped.
            return Encoding.UTF8.GetChars(plain);
        }
        catch (CryptographicException exception)
        {
            _logger.LogError(exception, "Secret de l'identifiant {CredentialId} illisible (données altérées ?)", credentialId);
            // Wrapping the exception lets callers handle every unreadable secret as an
            // `InvalidOperationException`.
            throw new InvalidOperationException("Le secret stocké est illisible ou a été altéré.", exception);
        }
        finally
        {
            SensitiveData.Wipe(plain);
        }
    }

    /// <summary>
    /// A 32-byte AES-256 buffer allocated pinned, so the garbage collector does not move it and
    /// leave unwiped copies.
    /// </summary>
    private static byte[] AllocatePinnedKey() => GC.AllocateArray<byte>(32, pinned: true);

    /// <summary>
    /// Blank or whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Checks the shape of the draft only; existence, kind changes and the lock state are checked
    /// in `SaveCredentialAsync`.
    /// </summary>
    private static void ValidateDraft(CredentialDraft draft)
    {
        // The limit counts the trimmed name, matching the trimmed value that gets stored.
        if (string.IsNullOrWhiteSpace(draft.Name) || draft.Name.Trim().Length > 200)
        {
            throw new ArgumentException("Le nom de l'identifiant est obligatoire (200 caractères au maximum).", nameof(draft));
        }

        if (!Enum.IsDefined(draft.Kind))
        {
            throw new ArgumentException("Type d'identifiant inconnu.", nameof(draft));
        }

        // Buffers larger than `MaxSecretSize` are rejected before any encryption.
        if (draft.Secret is { Length: > MaxSecretSize } || draft.Passphrase is { Length: > MaxSecretSize })
        {
            throw new ArgumentException("Le secret est trop volumineux.", nameof(draft));
        }

        // SSH key credentials require a username; other kinds may leave it blank.
        if (draft.Kind == CredentialKind.SshPrivateKey && string.IsNullOrWhiteSpace(draft.Username))
        {
            throw new ArgumentException("Un nom d'utilisateur est requis pour une clé SSH.", nameof(draft));
        }
    }

    // Dérive la clé d'habillage depuis le mot de passe maître (opération lente, hors thread UI)
    private async Task<byte[]> WrapAsync(byte[] vaultKey, char[] password, byte[] salt, int iterations, CancellationToken cancellationToken)
    {
        // Derivation runs on the thread pool; the token only stops it if cancelled before it
        // starts.
        var derived = await Task.Run(() => MasterKeyDerivation.DeriveKey(password, salt, iterations), cancellationToken);
        try
        {
            var inner = AesGcmSecretCipher.Encrypt(vaultKey, derived, KeyWrapAssociatedData);
            // Two layers: GCM encryption under the derived key, then the key protector. Unwrapping
            // needs both the same account context and the password.
            return _keyProtector.Protect(inner);
        }
        finally
        {
            SensitiveData.Wipe(derived);
        }
    }

    // Retourne la clé du coffre, ou null si le mot de passe est incorrect
    private async Task<byte[]?> UnwrapAsync(VaultRecord vault, char[] password, CancellationToken cancellationToken)
    {
        // Vaults without a master password are rejected here; they go through
        // `UnlockWithWindowsAccount` instead.
        if (vault.KdfAlgorithm != KdfAlgorithmName)
        {
            throw new InvalidOperationException($"Algorithme de dérivation non pris en charge : {vault.KdfAlgorithm}.");
        }

        byte[] inner;
        try
        {
            // The outer layer is removed first; failure here throws instead of returning null, so
            // it is never counted as a wrong password.
            inner = _keyProtector.Unprotect(vault.WrappedVaultKey);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidOperationException(
                "Ce coffre-fort a été créé sous un autre compte Windows ou sur un autre ordinateur : il ne peut pas être ouvert ici.",
                exception);
        }

        // Re-derived with the record's own salt and iterations, not the current options.
        var derived = await Task.Run(() => MasterKeyDerivation.DeriveKey(password, vault.KdfSalt, vault.KdfIterations), cancellationToken);
        byte[]? clearKey = null;
        try
        {
            try
            {
                // Copied into a pinned buffer so the key kept in memory is pinned, while the
                // unpinned `clearKey` is wiped below.
                clearKey = AesGcmSecretCipher.Decrypt(inner, derived, KeyWrapAssociatedData);
                var result = AllocatePinnedKey();
                clearKey.CopyTo(result, 0);
                return result;
            }
            catch (CryptographicException)
            {
                // Mot de passe maître incorrect : le tag GCM ne valide pas
                return null;
            }
        }
        finally
        {
            // All intermediate key material is wiped whatever the outcome, including the
            // wrong-password path.
            SensitiveData.Wipe(derived);
            SensitiveData.Wipe(clearKey);
            SensitiveData.Wipe(inner);
        }
    }

    // Ouvre le coffre avec la session Windows : la clé (protégée par DPAPI) est remise en mémoire, sans mot de passe maître
    private void UnlockWithWindowsAccount()
    {
        // Throws on a missing vault or when the key protector cannot open the record; callers such
        // as `InitializeAsync` catch the second case.
        var vault = _vault ?? throw new InvalidOperationException("Le coffre-fort n'est pas configuré.");
        byte[] clearKey;
        try
        {
            clearKey = _keyProtector.Unprotect(vault.WrappedVaultKey);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidOperationException(
                "Ce coffre-fort a été créé sous un autre compte Windows ou sur un autre ordinateur : il ne peut pas être ouvert ici.",
                exception);
        }

        var pinned = AllocatePinnedKey();
        try
        {
            // La clé DPAPI a la même taille que la clé du coffre (32 octets) ; on la recopie dans un tampon épinglé effacé au verrouillage
            if (clearKey.Length != pinned.Length)
            {
                // Rejects any unprotected value that is not exactly 32 bytes; the `finally` still
                // wipes it.
                throw new InvalidOperationException("La clé du coffre-fort est invalide.");
            }

            clearKey.CopyTo(pinned, 0);
        }
        finally
        {
            SensitiveData.Wipe(clearKey);
        }

        lock (_gate)
        {
            // Any key already in memory is wiped before being replaced.
            SensitiveData.Wipe(_key);
            _key = pinned;
            _lastActivityUtc = Now();
        }

        _logger.LogInformation("Coffre-fort ouvert avec la session Windows (sans mot de passe maître)");
    }

    /// <summary>
    /// Reads the injected `TimeProvider`, the same one that drives the timer, so inactivity checks
    /// follow whichever clock is supplied.
    /// </summary>
    private DateTime Now() => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Every caller invokes this outside `_gate`, so handlers may read `State` without blocking.
    /// </summary>
    private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
}
