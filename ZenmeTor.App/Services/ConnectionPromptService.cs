/*
 * Shows a connection's security prompts (credentials, host key, keyboard-interactive answers,
 * certificate) as modal windows. OnUiAsync runs each one on the WPF dispatcher, so callers can
 * await them from any thread. Owner finds the owner window for each prompt. When the user asks to
 * save a typed password, the credential prompt also raises PasswordCaptured before returning its
 * result.
 */
using System.Windows;
using ZenmeTor.App.Views.Dialogs;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.Services;

/// <summary>
/// Invites de sécurité d'une connexion, affichées sur le thread d'interface.
/// </summary>
public sealed class ConnectionPromptService(ILocalizer localizer, IVaultService vault) : IConnectionPrompts
{
    private ILocalizer _localizer = localizer;
    private IVaultService _vault = vault;

    /// <summary>
    /// Mot de passe saisi dans une fenêtre de session avec demande d'enregistrement au coffre-fort.
    /// </summary>
    public event EventHandler<PasswordCapturedEventArgs>? PasswordCaptured;

    public Task<CredentialPromptResult?> PromptCredentialAsync(CredentialPromptRequest request, CancellationToken cancellationToken)
    {
        return OnUiAsync(() =>
        {
            // The window gets the vault state as it is when the prompt opens. The result stays
            // null unless the dialog is confirmed.
            var window = new CredentialPromptWindow(request, _vault.State) { Owner = Owner() };
            var result = window.ShowDialog() == true ? window.Result : null;

            // All three conditions must hold before the event fires: saving was requested, the
            // secret is non-empty and the request carries a connection id. Listeners key the
            // capture by that id, and the event gets password.ToArray() rather than result.Secret
            // itself.
            if (result is { SaveToVault: true } && result.Secret is { Length: > 0 } password
                && request.ConnectionId is { } connectionId)
            {
                PasswordCaptured?.Invoke(this, new PasswordCapturedEventArgs(connectionId, result.Username, password.ToArray()));
            }

            return result;
        }, cancellationToken);
    }

    public Task<HostKeyDecision> ConfirmHostKeyAsync(HostKeyPromptRequest request, CancellationToken cancellationToken)
    {
        return OnUiAsync(() =>
        {
            var window = new HostKeyWindow(request, _localizer) { Owner = Owner() };
            // Any close other than a confirmed one, such as the title-bar button, gives Reject
            // whatever Decision holds.
            return window.ShowDialog() == true ? window.Decision : HostKeyDecision.Reject;
        }, cancellationToken);
    }

    public Task<IReadOnlyList<string>?> PromptKeyboardInteractiveAsync(KeyboardInteractiveRequest request, CancellationToken cancellationToken)
    {
        return OnUiAsync(() =>
        {
            var window = new KeyboardInteractiveWindow(request) { Owner = Owner() };
            return window.ShowDialog() == true ? window.Responses : null;
        }, cancellationToken);
    }

    public Task<HostKeyDecision> ConfirmCertificateAsync(CertificatePromptRequest request, CancellationToken cancellationToken)
    {
        return OnUiAsync(() =>
        {
            var window = new CertificateWindow(request, _localizer) { Owner = Owner() };
            return window.ShowDialog() == true ? window.Decision : HostKeyDecision.Reject;
        }, cancellationToken);
    }

    /// <summary>
    /// Fenêtre propriétaire de l'invite : la fenêtre active, sinon la fenêtre principale.
    /// </summary>
    private static Window? Owner()
    {
        var windows = Application.Current?.Windows.OfType<Window>();
        return windows?.FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;
    }

    /// <summary>
    /// Exécute l'invite sur le thread d'interface ; l'annulation retire l'appel s'il n'a pas encore commencé.
    /// </summary>
    private static Task<T> OnUiAsync<T>(Func<T> action, CancellationToken cancellationToken)
    {
        // A missing dispatcher throws from the call itself, not through the returned task, because
        // this method is not async.
        var dispatcher = Application.Current?.Dispatcher
            ?? throw new InvalidOperationException("Interface non disponible.");
        return dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal, cancellationToken).Task;
    }
}
