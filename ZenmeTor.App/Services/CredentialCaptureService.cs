using System.Collections.Concurrent;
using ZenmeTor.App.ViewModels.Vault;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.App.Services;

/// <summary>
/// Enregistre au coffre-fort un mot de passe saisi dans une fenêtre de session, une fois la connexion
/// établie, puis rattache l'identifiant obtenu à la connexion.
/// </summary>
public sealed class CredentialCaptureService : IDisposable
{
    /// <summary>
    /// Au-delà de ce délai, un mot de passe capturé est écarté et sa saisie effacée.
    /// </summary>
    internal static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(5);

    private sealed record Pending(string? Username, char[] Secret, DateTimeOffset CapturedUtc);

    private readonly ConnectionPromptService _prompts;
    private readonly ISessionManager _sessions;
    private readonly IVaultService _vault;
    private readonly IDialogService _dialogs;
    private readonly IStatusService _status;
    private readonly ZenmeTor.App.ViewModels.Explorer.ExplorerViewModel _explorer;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILocalizer _localizer;
    private readonly Microsoft.Extensions.Logging.ILogger<CredentialCaptureService> _logger;
    private readonly TimeProvider _time;

    private readonly ConcurrentDictionary<Guid, Pending> _pending = new();

    public CredentialCaptureService(
        ConnectionPromptService prompts,
        ISessionManager sessions,
        IVaultService vault,
        IDialogService dialogs,
        IStatusService status,
        ZenmeTor.App.ViewModels.Explorer.ExplorerViewModel explorer,
        IUiDispatcher dispatcher,
        ILocalizer localizer,
        Microsoft.Extensions.Logging.ILogger<CredentialCaptureService> logger,
        TimeProvider? time = null)
    {
        _prompts = prompts;
        _sessions = sessions;
        _vault = vault;
        _dialogs = dialogs;
        _status = status;
        _explorer = explorer;
        _dispatcher = dispatcher;
        _localizer = localizer;
        _logger = logger;
        _time = time ?? TimeProvider.System;

        _prompts.PasswordCaptured += OnPasswordCaptured;
        _sessions.SessionConnected += OnSessionConnected;
    }

    public void Dispose()
    {
        _prompts.PasswordCaptured -= OnPasswordCaptured;
        _sessions.SessionConnected -= OnSessionConnected;
        // Every pending secret is removed and cleared so no typed password stays in memory after
        // disposal.
        foreach (var key in _pending.Keys)
        {
            if (_pending.TryRemove(key, out var remaining))
            {
                Array.Clear(remaining.Secret);
            }
        }
    }

    private void OnPasswordCaptured(object? sender, PasswordCapturedEventArgs e)
    {
        // Une seule saisie par connexion à tout instant : une nouvelle écrase et efface l'ancienne.
        var capture = new Pending(e.Username, e.Secret, _time.GetUtcNow());
        // When a capture replaces one for the same connection, the older secret is cleared before
        // it is dropped.
        _pending.AddOrUpdate(e.ConnectionId, capture, (_, previous) =>
        {
            Array.Clear(previous.Secret);
            return capture;
        });
    }

    private void OnSessionConnected(object? sender, SessionEventArgs e)
    {
        var connection = e.Session.Connection;
        // TryRemove means a capture is used by at most one successful connection, even if sessions
        // connect concurrently.
        if (!_pending.TryRemove(connection.Id, out var pending))
        {
            return;
        }

        // A capture older than 5 minutes, for instance one typed at 10:00 and connected at 10:06,
        // is cleared without saving.
        if (_time.GetUtcNow() - pending.CapturedUtc > PendingLifetime)
        {
            Array.Clear(pending.Secret);
            return;
        }

        // Enregistrement sur le thread d'interface.
        _dispatcher.Post(() => _ = SaveAsync(connection.Id, connection.Name, pending));
    }

    /// <summary>
    /// Pending.Secret is always cleared when this method ends, whether it saves, skips or fails.
    /// </summary>
    private async Task SaveAsync(Guid connectionId, string connectionName, Pending pending)
    {
        try
        {
            // With the vault still locked after the prompt, nothing is stored and only a warning
            // status is shown.
            if (!EnsureVaultUnlocked())
            {
                _status.Set(_localizer.Format("Status.CredentialNotSaved", connectionName), StatusSeverity.Warning);
                return;
            }

            var (domain, username) = SplitDomain(pending.Username);
            // This UTF-8 byte copy is handed to the vault and is not cleared here.
            var secret = System.Text.Encoding.UTF8.GetBytes(pending.Secret);
            var credentialId = await _vault.SaveCredentialAsync(new CredentialDraft
            {
                Name = connectionName,
                Kind = CredentialKind.Password,
                Username = username,
                Domain = domain,
                Secret = secret,
            }, CancellationToken.None);

            // Rattache l'identifiant à la connexion pour les prochaines tentatives.
            await _explorer.AttachCredentialAsync(connectionId, credentialId);

            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Identifiant enregistré dans le coffre-fort pour la connexion {ConnectionId}", connectionId);
            _status.Set(_localizer.Format("Status.CredentialSaved", connectionName), StatusSeverity.Success);
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "Enregistrement de l'identifiant impossible pour la connexion {ConnectionId}", connectionId);
            _status.Set(_localizer.Format("Status.CredentialSaveFailed", connectionName), StatusSeverity.Error);
        }
        finally
        {
            Array.Clear(pending.Secret);
        }
    }

    /// <summary>
    /// Vrai quand le coffre-fort est déverrouillé ; propose sinon de l'ouvrir ou de le créer. Le contrôle
    /// porte sur l'état obtenu, pas sur la valeur de retour du dialogue.
    /// </summary>
    private bool EnsureVaultUnlocked()
    {
        // Any state other than Locked or Unlocked offers to create the vault, and both dialog
        // paths re-check the resulting state.
        return _vault.State switch
        {
            VaultState.Locked => _dialogs.ShowMasterPasswordDialog(ViewModels.Vault.MasterPasswordMode.Unlock)
                                 && _vault.State == VaultState.Unlocked,
            VaultState.Unlocked => true,
            _ => _dialogs.ShowMasterPasswordDialog(ViewModels.Vault.MasterPasswordMode.Create)
                 && _vault.State == VaultState.Unlocked,
        };
    }

    /// <summary>
    /// Sépare un nom d'utilisateur Windows <c>DOMAINE\utilisateur</c> en ses deux parties ; une valeur sans
    /// séparateur reste telle quelle, sans domaine.
    /// </summary>
    internal static (string? Domain, string? Username) SplitDomain(string? username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return (null, null);
        }

        var separator = username.IndexOf('\\', StringComparison.Ordinal);
        // A separator at the start or end counts as none: "\bob" and "DOM\" are kept whole,
        // trimmed and without a domain.
        if (separator <= 0 || separator >= username.Length - 1)
        {
            return (null, username.Trim());
        }

        // "CORP\alice" yields ("CORP", "alice"); only the first backslash splits and neither part
        // is trimmed.
        return (username[..separator], username[(separator + 1)..]);
    }
}
