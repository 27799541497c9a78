using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Protocols.Vnc;

/// <summary>
/// Vue d'une session VNC : affiche l'image du bureau distant à l'échelle de l'onglet et transmet
/// la souris et le clavier (touches en keysyms X11).
/// </summary>
internal sealed class VncView : UserControl
{
    private readonly VncSession _session;
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly object _pendingLock = new();
    private System.Drawing.Rectangle _pendingArea;
    private bool _drawPending;
    private WriteableBitmap? _bitmap;

    public VncView(VncSession session)
    {
        _session = session;
        Background = Brushes.Black;
        Focusable = true;
        FocusVisualStyle = null;
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
        Content = _image;
        session.FramebufferUpdated += OnFramebufferUpdated;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        Focus();
        CaptureMouse();
        SendPointer(e);
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        SendPointer(e);
        if (e.LeftButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Released &&
            e.RightButton == MouseButtonState.Released)
        {
            ReleaseMouseCapture();
        }

        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e) => SendPointer(e);

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // One notch is a press and release of button 4 (up) or 5 (down).
        SendPointer(e, e.Delta > 0 ? (byte)8 : (byte)16);
        SendPointer(e);
        e.Handled = true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e) => SendSpecialKey(e, down: true);

    protected override void OnPreviewKeyUp(KeyEventArgs e) => SendSpecialKey(e, down: false);

    /// <summary>
    /// Les caractères, déjà traduits par la disposition du clavier local, sont envoyés chacun en
    /// appui puis relâchement ; Ctrl+lettre arrive ici en caractère de contrôle, Alt+lettre en
    /// texte système.
    /// </summary>
    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        string text = e.Text.Length > 0 ? e.Text : e.ControlText.Length > 0 ? e.ControlText : e.SystemText;
        foreach (Rune rune in text.EnumerateRunes())
        {
            uint keysym = rune.Value switch
            {
                >= 1 and <= 26 => (uint)rune.Value + 0x60,
                < 0x20 => 0,
                < 0x100 => (uint)rune.Value,
                _ => 0x01000000u | (uint)rune.Value,
            };
            if (keysym != 0 && _session.State == SessionState.Connected)
            {
                _session.SendKey(keysym, down: true);
                _session.SendKey(keysym, down: false);
            }
        }

        e.Handled = true;
    }

    /// <summary>
    /// Touches sans caractère (édition, navigation, fonctions, modificateurs) ; marquées traitées
    /// pour que Tab ou les flèches ne déplacent pas le focus.
    /// </summary>
    private void SendSpecialKey(KeyEventArgs e, bool down)
    {
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        uint keysym = key switch
        {
            Key.Back => 0xff08,
            Key.Tab => 0xff09,
            Key.Enter => 0xff0d,
            Key.Escape => 0xff1b,
            Key.Home => 0xff50,
            Key.Left => 0xff51,
            Key.Up => 0xff52,
            Key.Right => 0xff53,
            Key.Down => 0xff54,
            Key.PageUp => 0xff55,
            Key.PageDown => 0xff56,
            Key.End => 0xff57,
            Key.Insert => 0xff63,
            Key.Apps => 0xff67,
            >= Key.F1 and <= Key.F12 => 0xffbe + (uint)(key - Key.F1),
            Key.LeftShift => 0xffe1,
            Key.RightShift => 0xffe2,
            Key.LeftCtrl => 0xffe3,
            Key.RightCtrl => 0xffe4,
            Key.LeftAlt => 0xffe9,
            Key.RightAlt => 0xffea,
            Key.LWin => 0xffeb,
            Key.RWin => 0xffec,
            Key.Delete => 0xffff,
            _ => 0,
        };
        if (keysym == 0)
        {
            return;
        }

        if (_session.State == SessionState.Connected)
        {
            _session.SendKey(keysym, down);
        }

        e.Handled = true;
    }

    /// <summary>Position ramenée de l'image affichée à l'écran distant, et boutons enfoncés.</summary>
    private void SendPointer(MouseEventArgs e, byte wheel = 0)
    {
        if (_session.State != SessionState.Connected || _image.ActualWidth <= 0 || _image.ActualHeight <= 0)
        {
            return;
        }

        Point position = e.GetPosition(_image);
        int width = _session.FramebufferWidth;
        int height = _session.FramebufferHeight;
        int x = Math.Clamp((int)(position.X * width / _image.ActualWidth), 0, width - 1);
        int y = Math.Clamp((int)(position.Y * height / _image.ActualHeight), 0, height - 1);
        int buttons = wheel
            | (e.LeftButton == MouseButtonState.Pressed ? 1 : 0)
            | (e.MiddleButton == MouseButtonState.Pressed ? 2 : 0)
            | (e.RightButton == MouseButtonState.Pressed ? 4 : 0);
        _session.SendPointer(x, y, (byte)buttons);
    }

    /// <summary>
    /// Appelé par le lecteur de la session ; les zones reçues avant le prochain dessin sont
    /// fusionnées en un seul passage sur le thread d'interface.
    /// </summary>
    private void OnFramebufferUpdated(object? sender, System.Drawing.Rectangle area)
    {
        lock (_pendingLock)
        {
            _pendingArea = _drawPending ? System.Drawing.Rectangle.Union(_pendingArea, area) : area;
            if (_drawPending)
            {
                return;
            }

            _drawPending = true;
        }

        Dispatcher.InvokeAsync(Draw, DispatcherPriority.Render);
    }

    private void Draw()
    {
        System.Drawing.Rectangle area;
        lock (_pendingLock)
        {
            area = _pendingArea;
            _drawPending = false;
        }

        lock (_session.FramebufferLock)
        {
            int width = _session.FramebufferWidth;
            int height = _session.FramebufferHeight;
            // The bitmap is made on the first update, and again when a reconnect brings another
            // desktop size; it is then drawn whole.
            if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
            {
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
                _image.Source = _bitmap;
                area = new System.Drawing.Rectangle(0, 0, width, height);
            }

            int stride = width * 4;
            _bitmap.WritePixels(
                new Int32Rect(area.X, area.Y, area.Width, area.Height),
                _session.Framebuffer,
                stride,
                area.Y * stride + area.X * 4);
        }
    }
}
