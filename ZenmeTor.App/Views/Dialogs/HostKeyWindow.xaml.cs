/*
 * Builds the host key prompt from a HostKeyPromptRequest and records the user's choice in Decision
 * before closing with DialogResult true. _changed is set once in the constructor and drives both
 * the layout and the guard in OnSaveClick. The verification checkbox handler enables Save.
 */
using System;
using System.Windows;
using ZenmeTor.App.Services;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.Views.Dialogs;

/// <summary>
/// Invite de clé d'hôte inconnue ou changée : affiche l'empreinte SHA256 pour une vérification
/// hors bande. Pour une clé changée, un bandeau d'avertissement s'affiche, l'acceptation unique
/// disparaît et l'enregistrement exige de cocher la case de vérification.
/// </summary>
public partial class HostKeyWindow : Window
{
    private readonly bool _changed;

    public HostKeyWindow(HostKeyPromptRequest request, ILocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(localizer);
        InitializeComponent();
        // Any status other than Changed gets the unknown-key layout.
        _changed = request.Status == HostKeyStatus.Changed;
        var endpoint = $"{request.Host}:{request.Port}";

        AlgorithmBox.Text = request.Algorithm;
        FingerprintBox.Text = "SHA256:" + request.FingerprintSha256;

        if (_changed)
        {
            ChangedBanner.Visibility = Visibility.Visible;
            PreviousPanel.Visibility = Visibility.Visible;
            PreviousBox.Text = "SHA256:" + request.PreviousFingerprintSha256;
            HeadingText.Text = localizer.Format("HostKey.ChangedHeading", endpoint);
            ExplanationText.Text = localizer["HostKey.ChangedExplanation"];
            // For a changed key, Save starts disabled, and only OnVerifiedChanged enables it once
            // the box is checked.
            SaveButton.IsEnabled = false;
            OnceButton.Visibility = Visibility.Collapsed;
            // Reject becomes the default button, so pressing Enter rejects a changed key rather
            // than accepting it.
            RejectButton.IsDefault = true;
            Loaded += (_, _) => RejectButton.Focus();
        }
        else
        {
            HeadingText.Text = localizer.Format("HostKey.UnknownHeading", endpoint);
            ExplanationText.Text = localizer["HostKey.UnknownExplanation"];
            // For an unknown key, Save gets the accent style. Both branches still give Reject the
            // focus on load.
            SaveButton.Style = (System.Windows.Style)FindResource("AccentButtonStyle");
            Loaded += (_, _) => RejectButton.Focus();
        }
    }

    /// <summary>Décision finale.</summary>
    public HostKeyDecision Decision { get; private set; }

    private void OnVerifiedChanged(object sender, RoutedEventArgs e) =>
        SaveButton.IsEnabled = VerifiedCheck.IsChecked == true;

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // The check is repeated here, so a changed key is saved only when the box is checked, even
        // if Save were enabled some other way.
        if (!_changed || VerifiedCheck.IsChecked == true)
        {
            Decision = HostKeyDecision.AcceptAndSave;
            DialogResult = true;
        }
    }

    private void OnOnceClick(object sender, RoutedEventArgs e)
    {
        // AcceptOnce can only be reached for unknown keys, because the button is collapsed when
        // the key has changed.
        Decision = HostKeyDecision.AcceptOnce;
        DialogResult = true;
    }
}
