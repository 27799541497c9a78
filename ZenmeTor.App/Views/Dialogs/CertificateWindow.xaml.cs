using System;
using System.Globalization;
using System.Windows;
using ZenmeTor.App.Services;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.Views.Dialogs;

/// <summary>
/// Invite de certificat serveur non approuvé ou changé, sur le modèle de <see cref="HostKeyWindow"/> :
/// sujet, émetteur, validité, problèmes constatés et empreinte SHA-256. Pour un certificat changé,
/// le bandeau d'avertissement s'affiche, l'acceptation unique disparaît et l'enregistrement exige
/// de cocher la case de vérification.
/// </summary>
public partial class CertificateWindow : Window
{
    private readonly bool _changed;

    public CertificateWindow(CertificatePromptRequest request, ILocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(localizer);
        InitializeComponent();
        _changed = request.Status == HostKeyStatus.Changed;
        var endpoint = $"{request.Host}:{request.Port}";

        SubjectBox.Text = request.Subject;
        IssuerBox.Text = request.Issuer;
        ValidityBox.Text = request.NotBefore.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            + " – " + request.NotAfter.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        ThumbprintBox.Text = request.ThumbprintSha256;
        if (!string.IsNullOrWhiteSpace(request.Problems))
        {
            ProblemsText.Text = request.Problems;
            ProblemsText.Visibility = Visibility.Visible;
        }

        if (_changed)
        {
            ChangedBanner.Visibility = Visibility.Visible;
            PreviousPanel.Visibility = Visibility.Visible;
            PreviousBox.Text = request.PreviousThumbprintSha256;
            HeadingText.Text = localizer.Format("Certificate.ChangedHeading", endpoint);
            ExplanationText.Text = localizer["Certificate.ChangedExplanation"];
            // As for host keys: saving waits for the verification box, trusting once is not
            // offered, and Enter rejects.
            SaveButton.IsEnabled = false;
            OnceButton.Visibility = Visibility.Collapsed;
            RejectButton.IsDefault = true;
        }
        else
        {
            HeadingText.Text = localizer.Format("HostKey.UnknownHeading", endpoint);
            ExplanationText.Text = localizer["HostKey.UnknownExplanation"];
            SaveButton.SetResourceReference(StyleProperty, "AccentButtonStyle");
        }

        Loaded += (_, _) => RejectButton.Focus();
    }

    /// <summary>Décision finale.</summary>
    public HostKeyDecision Decision { get; private set; }

    private void OnVerifiedChanged(object sender, RoutedEventArgs e) =>
        SaveButton.IsEnabled = VerifiedCheck.IsChecked == true;

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // A changed certificate is never saved without the verification box.
        if (!_changed || VerifiedCheck.IsChecked == true)
        {
            Decision = HostKeyDecision.AcceptAndSave;
            DialogResult = true;
        }
    }

    private void OnOnceClick(object sender, RoutedEventArgs e)
    {
        Decision = HostKeyDecision.AcceptOnce;
        DialogResult = true;
    }
}
