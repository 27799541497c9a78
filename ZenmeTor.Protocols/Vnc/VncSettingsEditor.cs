using System.Windows;
using System.Windows.Controls;
using ZenmeTor.Protocols.Views;

namespace ZenmeTor.Protocols.Vnc;

/// <summary>Éditeur des paramètres VNC : VNC n'a aucun paramètre propre, il n'édite rien.</summary>
public sealed class VncSettingsEditor : IProtocolSettingsEditor
{
    private FrameworkElement? _view;

    /// <inheritdoc />
    public FrameworkElement View => _view ??= new StackPanel();

    /// <inheritdoc />
    public IReadOnlyList<string> Validate() => [];

    /// <inheritdoc />
    public string Serialize() => new VncSettings().Serialize();
}
