/*
 * Integration tests that open VncSession through ISessionManager against a local Xvnc on port
 * 5955, with TestPrompts supplying the VNC password. Handlers are attached from SessionOpened, so
 * they see events raised during connection, before OpenAsync returns. One test checks the
 * negotiated 800x600 framebuffer and its first full update. The other checks that a rejected
 * password fails the session and gives the same reason in the exception and in the last state
 * change.
 */
using System.Drawing;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.Vnc;
using ZenmeTor.Tests.Support;

namespace ZenmeTor.Tests.Vnc;

/// <summary>Sessions VNC contre le Xvnc de tests/servers/vnc (127.0.0.1:5955, mot de passe zt-vnc1).</summary>
public sealed class VncSessionTests
{
    [Fact]
    public async Task Password_ConnectsAndReceivesTheWholeDesktop()
    {
        var prompts = new TestPrompts("zt-vnc1");
        await using var host = await ProtocolTestHost.StartAsync(prompts);
        var sessions = host.Get<ISessionManager>();
        var firstUpdate = new TaskCompletionSource<Rectangle>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed when the tab would be, before the connection starts.
        sessions.SessionOpened += (_, e) => ((VncSession)e.Session).FramebufferUpdated += (_, area) => firstUpdate.TrySetResult(area);

        // There is no username because VNC authentication here asks only for a password, and the
        // prompt labels it as such.
        var vnc = (VncSession)await sessions.OpenAsync(await host.SaveConnectionAsync(ProtocolType.Vnc, 5955, username: null), default);
        Assert.Equal(SessionState.Connected, vnc.State);
        Assert.Equal("Mot de passe", Assert.Single(prompts.Credentials).SecretLabel);
        // The dimensions come from the server's framebuffer size and are known once OpenAsync
        // returns.
        Assert.Equal((800, 600), (vnc.FramebufferWidth, vnc.FramebufferHeight));

        // The first framebuffer update covers the whole desktop, from the origin to the negotiated
        // size.
        Assert.Equal(new Rectangle(0, 0, 800, 600), await firstUpdate.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Reads hold the session's FramebufferLock so that they do not overlap with framebuffer
        // writes from updates.
        lock (vnc.FramebufferLock)
        {
            // The -retro background alternates black and white pixels.
            Assert.Contains(vnc.Framebuffer, b => b == 0xff);
        }

        await sessions.CloseAsync(vnc.Id, default);
        Assert.Equal(SessionState.Disconnected, vnc.State);
    }

    [Fact]
    public async Task WrongPassword_FailsTheSessionWithTheReason()
    {
        await using var host = await ProtocolTestHost.StartAsync(new TestPrompts("mauvais"));
        var sessions = host.Get<ISessionManager>();
        string? stateMessage = null;
        // Each state change overwrites stateMessage, so it ends up holding the message of the last
        // transition.
        sessions.SessionOpened += (_, e) => e.Session.StateChanged += (_, change) => stateMessage = change.Message;

        var error = await Assert.ThrowsAsync<ConnectionFailedException>(async () =>
            await sessions.OpenAsync(await host.SaveConnectionAsync(ProtocolType.Vnc, 5955, username: null), default));
        Assert.Equal("Mot de passe VNC refusé par le serveur (Authentication failure).", error.Message);
        Assert.Equal(SessionState.Failed, Assert.Single(sessions.Sessions).State);
        // The last state-change message equals the exception text, so both report the same reason.
        Assert.Equal(error.Message, stateMessage);
    }
}
