/*
 * Collects a username and a secret for one connection and returns them in Result, with the secret
 * as a char array. The constructor fills the labels from the request and shows the optional
 * panels. OnOkClick validates the input, copies the secret out of the PasswordBox through ToChars,
 * clears the box and closes with DialogResult true.
 */
using System;
using System.Windows;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.Views.Dialogs;

/// <summary>
/// Dialogue de saisie d'un secret (mot de passe, phrase de passe, code 2FA).
/// Le résultat reste en mémoire.
/// </summary>
public partial class CredentialPromptWindow : Window
{
    private readonly CredentialPromptRequest _request;

    /// <summary>
    /// vaultState is optional. Without it, or without a ConnectionId, the save panel stays hidden
    /// and SaveToVault ends up false.
    /// </summary>
    public CredentialPromptWindow(CredentialPromptRequest request, VaultState? vaultState = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        _request = request;
        InitializeComponent();

        if (request.ConnectionId is not null && vaultState is { } state)
        {
            SavePanel.Visibility = Visibility.Visible;
            // The hint text is looked up by a resource key built from the vault state, so a state
            // X reads "Prompt.SaveHint.X". Because it is a resource reference, the text follows
            // later resource changes.
            SaveHint.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "Prompt.SaveHint." + state);
        }

        TitleText.Text = request.ConnectionName;
        // The username is appended after a dash only when it is non-empty, so a host on its own
        // shows no trailing separator.
        HostText.Text = request.Host + (string.IsNullOrEmpty(request.Username) ? string.Empty : " — " + request.Username);
        SecretLabel.Text = request.SecretLabel;

        if (!string.IsNullOrEmpty(request.Message))
        {
            MessageText.Text = request.Message;
            MessageText.Visibility = Visibility.Visible;
        }

        if (request.AskUsername)
        {
            UsernamePanel.Visibility = Visibility.Visible;
            Loaded += (_, _) => UsernameBox.Focus();
        }
        else
        {
            Loaded += (_, _) => SecretBox.Focus();
        }

        // Clearing on Closed empties the box even when the dialog is cancelled, not only after OK.
        Closed += (_, _) => SecretBox.Clear();
    }

    /// <summary>Résultat de la saisie (secret en mémoire).</summary>
    public CredentialPromptResult? Result { get; private set; }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // When a username is required, a blank or whitespace-only entry keeps the dialog open and
        // puts focus back on the field.
        if (_request.AskUsername && string.IsNullOrWhiteSpace(UsernameBox.Text))
        {
            UsernameBox.Focus();
            return;
        }

        var username = _request.AskUsername ? UsernameBox.Text.Trim() : _request.Username;
        // SaveToVault also requires the panel to be visible, so the checkbox is ignored when
        // saving was never offered.
        var result = new CredentialPromptResult(
            username,
            ToChars(SecretBox.SecurePassword))
        {
            SaveToVault = SavePanel.Visibility == Visibility.Visible && (SaveCheck.IsChecked ?? false),
        };
        SecretBox.Clear();
        Result = result;
        DialogResult = true;
    }

    private void OnSaveChanged(object sender, RoutedEventArgs e) =>
        NotStoredText.Visibility = SaveCheck.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;

    /// <remarks>
    /// Renvoie une copie managée ; la copie non managée est effacée et libérée immédiatement.
    /// </remarks>
    private static char[] ToChars(System.Security.SecureString secure)
    {
        // The secret is copied to unmanaged memory first, then into a managed array whose length
        // is secure.Length. A two-character secret gives a two-element array.
        var native = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secure);
        try
        {
            var chars = new char[secure.Length];
            System.Runtime.InteropServices.Marshal.Copy(native, chars, 0, chars.Length);
            return chars;
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(native);
            // The SecureString passed in is disposed here as well, so it cannot be used again
            // after this call.
            secure.Dispose();
        }
    }
}
