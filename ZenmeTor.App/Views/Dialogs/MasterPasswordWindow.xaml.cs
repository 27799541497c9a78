using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using ZenmeTor.App.ViewModels.Vault;

namespace ZenmeTor.App.Views.Dialogs;

public partial class MasterPasswordWindow : Window
{
    private readonly MasterPasswordViewModel _viewModel;

    public MasterPasswordWindow(MasterPasswordViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        Loaded += (_, _) => (viewModel.AskCurrent ? CurrentBox : PasswordBox).Focus();
        Closed += (_, _) =>
        {
            // Wipe the boxes so their live SecureStrings don't linger
            // after the dialog is gone.
            CurrentBox.Clear();
            PasswordBox.Clear();
            ConfirmBox.Clear();
        };
    }

    private async void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole await so a second click can't drain the boxes again or submit
        // twice; the finally re-enables it even when SubmitAsync throws.
        OkButton.IsEnabled = false;
        try
        {
            // Each field is read only when the view model asks for it; an unasked current password
            // or confirmation goes to SubmitAsync as null, while an unasked new password goes as
            // an empty array.
            var current = _viewModel.AskCurrent ? SecureInput.Take(CurrentBox) : null;
            var password = _viewModel.AskPassword ? SecureInput.Take(PasswordBox) : [];
            var confirmation = _viewModel.AskConfirmation ? SecureInput.Take(ConfirmBox) : null;

            if (await _viewModel.SubmitAsync(current, password, confirmation))
            {
                DialogResult = true;
                return;
            }

            (_viewModel.AskCurrent ? CurrentBox : PasswordBox).Focus();
        }
        finally
        {
            OkButton.IsEnabled = true;
        }
    }
}

/// <summary>
/// Drains a PasswordBox into a managed char buffer whose lifetime the caller
/// owns. The SecureString is only alive for the handoff; every character is
/// zeroed before the native copy is freed, and the box is cleared even when
/// the copy fails.
/// </summary>
internal static class SecureInput
{
    public static char[] Take(PasswordBox box)
    {
        // Disposed at the end of Take, so the SecureString's contents are released as soon as the
        // copy returns or fails.
        using var secure = box.SecurePassword;
        var native = Marshal.SecureStringToGlobalAllocUnicode(secure);
        try
        {
            // Sized from the SecureString's length rather than the native block, so the copy stops
            // before any terminator in the buffer.
            var chars = new char[secure.Length];
            Marshal.Copy(native, chars, 0, chars.Length);
            return chars;
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(native);
            box.Clear();
        }
    }
}
