using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeTor.App.Services;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.ViewModels.Vault;

/// <summary>One of the secret kinds the vault offers, with its label already localized.</summary>
public sealed record CredentialKindOption(CredentialKind Kind, string Label)
{
    /// <summary>
    /// Lets a combo box show the label without a template.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Creating or editing a vault credential: a host's password or SSH key.</summary>
/// <remarks>
/// The secret is captured, sent to the vault and wiped: what is already stored is never shown. If the
/// secret box is left empty, none is sent.
/// </remarks>
public sealed partial class CredentialEditorViewModel : ObservableObject
{
    /// <summary>Size cap of a private key. The largest ones (8192-bit RSA, encrypted PEM) fit with room to spare.</summary>
    private const int MaxKeyFileSize = 64 * 1024;

    private readonly IVaultService _vault;
    private readonly ILocalizer _localizer;

    /// <summary>The credential being edited; <c>null</c> when creating one.</summary>
    private readonly CredentialSummary? _existing;

    /// <summary>What was read of the private key; it lives only while editing and saving.</summary>
    private byte[]? _keyContent;

    /// <summary>Edits a credential, or creates one when <paramref name="existing"/> is <c>null</c>.</summary>
    public CredentialEditorViewModel(CredentialSummary? existing, IVaultService vault, ILocalizer localizer)
    {
        // The constructor fills every displayed field from the summary. It never reads the stored
        // secret, which stays in the vault.
        _vault = vault;
        _localizer = localizer;
        _existing = existing;
        Kinds = [
            new CredentialKindOption(CredentialKind.Password, localizer["Credential.Kind.Password"]),
            new CredentialKindOption(CredentialKind.SshPrivateKey, localizer["Credential.Kind.SshKey"])
        ];
        Title = localizer[existing is null ? "Credential.NewTitle" : "Credential.EditTitle"];
        Name = existing?.Name ?? string.Empty;
        Username = existing?.Username ?? string.Empty;
        Domain = existing?.Domain ?? string.Empty;
        // An existing credential keeps its kind, and a new one starts as a password. First throws
        // if the kind is missing from Kinds.
        SelectedKind = Kinds.First(k => k.Kind == (existing?.Kind ?? CredentialKind.Password));
        // Only says whether a key is already stored. The key bytes are never loaded back.
        KeyFileText = existing?.Kind == CredentialKind.SshPrivateKey
            ? localizer["Credential.KeyStored"]
            : localizer["Credential.NoKey"];
        ErrorMessage = string.Empty;
    }

    /// <summary>Window title.</summary>
    public string Title { get; }

    /// <summary>Whether a new credential is being created.</summary>
    public bool IsNew => _existing is null;

    /// <summary>What goes in the secret box: the current one, or blank to keep it.</summary>
    public string SecretHint => _localizer[IsNew ? "Credential.SecretHintNew" : "Credential.SecretHintEdit"];

    /// <summary>The secret kinds the vault offers.</summary>
    public IReadOnlyList<CredentialKindOption> Kinds { get; }

    /// <summary>The chosen kind; the fields shown depend on it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPassword), nameof(IsSshKey))]
    public partial CredentialKindOption SelectedKind { get; set; }

    public bool IsPassword => SelectedKind.Kind == CredentialKind.Password;

    public bool IsSshKey => SelectedKind.Kind == CredentialKind.SshPrivateKey;

    /// <summary>Name by which the credential is recognised.</summary>
    [ObservableProperty]
    public partial string Name { get; set; }

    /// <summary>User the credential belongs to.</summary>
    [ObservableProperty]
    public partial string Username { get; set; }

    /// <summary>The user's domain; saved with passwords only.</summary>
    [ObservableProperty]
    public partial string Domain { get; set; }

    /// <summary>What is known of the private key already imported.</summary>
    [ObservableProperty]
    public partial string KeyFileText { get; private set; }

    /// <summary>Whether the key's passphrase is removed rather than changed.</summary>
    [ObservableProperty]
    public partial bool RemovePassphrase { get; set; }

    /// <summary>Error message; empty when there is none.</summary>
    [ObservableProperty]
    public partial string ErrorMessage { get; private set; }

    /// <summary>Reads a private key file for the secret.</summary>
    public void LoadKeyFile(string path)
    {
        // Only file-access failures are turned into a message. Any other exception propagates.
        try
        {
            FileInfo file = new(path);
            // Empty files, oversized files and missing files are all rejected before reading. In
            // that case any key loaded earlier is kept.
            if (!file.Exists || file.Length == 0 || file.Length > MaxKeyFileSize)
            {
                ErrorMessage = _localizer["Credential.Error.KeyFile"];
                return;
            }
            // Once past the size check, the previous key is wiped before it is replaced. If
            // reading then fails, no key remains.
            ClearKey();
            _keyContent = File.ReadAllBytes(path);
            // Sanity check: the file has to look like a key, not anything else.
            string head = Encoding.ASCII.GetString(_keyContent, 0, Math.Min(_keyContent.Length, 128));
            // Checks only the first 128 bytes, or fewer for a short file. A PEM or OpenSSH header
            // and a PuTTY header both pass.
            if (!head.Contains("PRIVATE KEY", StringComparison.Ordinal)
                && !head.Contains("PuTTY-User-Key-File", StringComparison.Ordinal))
            {
                // A rejected file is wiped straight away, so it does not linger until the next
                // save.
                ClearKey();
                ErrorMessage = _localizer["Credential.Error.NotAKey"];
                return;
            }
            KeyFileText = _localizer.Format("Credential.KeyImported", file.Name);
            ErrorMessage = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>Saves the credential, encrypted in the vault. What is saved is read from the view model and the boxes.</summary>
    public async Task<bool> SaveAsync(char[] password, char[] passphrase)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(passphrase);
        byte[]? secret = null;
        byte[]? pass = null;
        try
        {
            // A blank box leaves secret null, which tells the vault to keep the stored secret. A
            // password is only sent for the password kind, and key bytes only for the SSH key
            // kind.
            if (IsPassword && password.Length is not 0)
                secret = Encoding.UTF8.GetBytes(password);
            else if (IsSshKey && _keyContent is not null)
                secret = [.. _keyContent];
            // Passphrase has three states. Typed text means set it. Blank with RemovePassphrase
            // means remove it, sent as an empty array. Blank otherwise means keep it, sent as
            // null.
            if (IsSshKey)
                pass = passphrase.Length is not 0
                    ? Encoding.UTF8.GetBytes(passphrase)
                    : (RemovePassphrase ? [] : null);
            await _vault.SaveCredentialAsync(new CredentialDraft
            {
                Id = _existing?.Id,
                Name = Name,
                Kind = SelectedKind.Kind,
                Username = Username,
                Domain = IsPassword ? Domain : null,
                Secret = secret,
                Passphrase = pass
            });
            // The key is wiped only after a successful save, so a failed save can be retried
            // without reloading the file.
            ClearKey();
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            ErrorMessage = ex.Message;
            return false;
        }
        finally
        {
            // Both input buffers are cleared on every path, including failures. Callers must not
            // reuse them afterwards.
            Array.Clear(password);
            Array.Clear(passphrase);
        }
    }

    /// <summary>Wipes from memory what was read of the private key.</summary>
    public void ClearKey()
    {
        if (_keyContent is not null)
        {
            Array.Clear(_keyContent);
            _keyContent = null;
        }
    }
}
