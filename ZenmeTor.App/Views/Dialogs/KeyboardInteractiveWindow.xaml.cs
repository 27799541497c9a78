using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZenmeTor.Core.Security;

namespace ZenmeTor.App.Views.Dialogs;

/// <summary>
/// Saisie des questions du serveur SSH (keyboard-interactive) : mot de passe temporaire, code
/// TOTP/HOTP, question de sécurité… Un champ masqué ou en clair par question, selon le
/// <see cref="KeyboardInteractivePrompt.IsEchoed"/> annoncé par le serveur.
/// </summary>
public partial class KeyboardInteractiveWindow : Window
{
    private readonly List<Control> _inputs = [];

    public KeyboardInteractiveWindow(KeyboardInteractiveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        InitializeComponent();

        TitleText.Text = request.ConnectionName;
        if (!string.IsNullOrWhiteSpace(request.Instruction))
        {
            InstructionText.Text = request.Instruction;
            InstructionText.Visibility = Visibility.Visible;
        }

        foreach (var prompt in request.Prompts)
        {
            FieldsPanel.Children.Add(new TextBlock
            {
                Text = prompt.Request.Trim(),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
                FontSize = 12,
            });
            // Echoed prompts show a plain TextBox; the rest hide the input in a PasswordBox.
            Control input = prompt.IsEchoed ? new TextBox() : new PasswordBox();
            input.Margin = new Thickness(0, 0, 0, 12);
            FieldsPanel.Children.Add(input);
            _inputs.Add(input);
        }

        // A request with no prompts gets no focus and OK returns an empty list.
        Loaded += (_, _) => _inputs.FirstOrDefault()?.Focus();
        Closed += (_, _) =>
        {
            // Only the PasswordBoxes are cleared; echoed answers stay in their TextBoxes.
            foreach (var box in _inputs.OfType<PasswordBox>())
            {
                box.Clear();
            }
        };
    }

    /// <summary>Réponses dans l'ordre des questions ; copies managées transitoires seulement.</summary>
    public IReadOnlyList<string>? Responses { get; private set; }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        var responses = new List<string>();
        // One answer per input in creation order, matching the order of the prompts.
        responses.AddRange(_inputs.Select(i => i is PasswordBox box ? box.Password : ((TextBox)i).Text));
        Responses = responses.AsReadOnly();
        DialogResult = true;
    }
}
