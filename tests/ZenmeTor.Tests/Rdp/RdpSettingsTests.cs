/*
 * Tests that RdpSettings survive a round trip through the settings editor, that Validate flags a
 * bad fixed size or a blank gateway host, and how RdpSession.ComputeDisplaySize chooses between
 * the surface size and the screen bounds.
 */
using System.Drawing;
using ZenmeTor.Protocols.Rdp;

namespace ZenmeTor.Tests.Rdp;

public class RdpSettingsTests
{
    [Fact]
    public void Editor_reopens_saved_settings_unchanged()
    {
        // Enums, numbers, strings and flags are all set, so the round trip covers each kind of
        // field.
        var saved = new RdpSettings
        {
            LaunchMode = RdpLaunchMode.External,
            Domain = "CORP",
            ResolutionMode = RdpResolutionMode.Fixed,
            Width = 1600,
            Height = 900,
            ColorDepth = 16,
            UseAllMonitors = true,
            RedirectClipboard = false,
            AudioMode = RdpAudioMode.DoNotPlay,
            ConnectionType = RdpConnectionType.Lan,
            KeyboardMode = RdpKeyboardMode.Remote,
            ServerAuthentication = RdpServerAuthentication.Required,
            GatewayMode = RdpGatewayMode.Detect,
            GatewayHost = "gw.example.test",
            GatewayUseSessionCredentials = false,
        }.Serialize();

        var editor = new RdpSettingsEditorFactory().Create(saved);

        Assert.Empty(editor.Validate());
        // The editor writes back exactly the string it was given.
        Assert.Equal(saved, editor.Serialize());
        // A connection without stored settings opens the editor on the defaults.
        Assert.Equal(new RdpSettings().Serialize(), new RdpSettingsEditorFactory().Create(null).Serialize());
    }

    [Fact]
    public void Validate_checks_fixed_size_and_gateway_host()
    {
        // In fixed mode a width of 100 yields exactly one validation error.
        Assert.Single(new RdpSettings { ResolutionMode = RdpResolutionMode.Fixed, Width = 100 }.Validate());
        // The size is only read in fixed mode.
        Assert.Empty(new RdpSettings { Width = 100 }.Validate());
        // A host of only whitespace counts as blank when the gateway is always used.
        Assert.Single(new RdpSettings { GatewayMode = RdpGatewayMode.Always, GatewayHost = " " }.Validate());
    }

    [Theory]
    [InlineData(false, 50, 9000, 200, 8192)]
    [InlineData(true, 800, 600, 2560, 1440)]
    public void ComputeDisplaySize_follows_surface_or_screen(bool fullScreen, int width, int height, uint expectedWidth, uint expectedHeight)
    {
        var size = RdpSession.ComputeDisplaySize(fullScreen, new Rectangle(0, 0, 2560, 1440), new Size(width, height));

        Assert.Equal((expectedWidth, expectedHeight), size);
    }
}
