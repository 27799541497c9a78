/*
 * Integration tests that drive SshSession through ISessionManager against a local sshd on port
 * 2222. Each test starts its own ProtocolTestHost, whose TestPrompts answers credential and
 * host-key requests and records each one. The tests cover password login with host-key pinning and
 * reconnect, a local port-forwarding tunnel, login with a passphrase-protected key, and a refused
 * host key. The helpers subscribe to session events before sending input: RunAsync gathers
 * OutputReceived text until the expected string appears, and WaitForStateAsync resolves with the
 * message of the first StateChanged event that reaches a given state. Both give up after ten
 * seconds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;
using ZenmeTor.Protocols.Ssh;
using ZenmeTor.Tests.Support;
using ProtocolType = ZenmeTor.Core.Models.ProtocolType;

namespace ZenmeTor.Tests.Ssh;

/// <summary>Sessions SSH contre le sshd de tests/servers/sshd (127.0.0.1:2222, zttest).</summary>
public sealed class SshSessionTests
{
    private const string Password = "zt-Test-pass1";

    [Fact]
    public async Task Password_PinsHostKey_RunsCommands_AndReconnectsAfterExit()
    {
        var prompts = new TestPrompts(Password);
        await using var host = await ProtocolTestHost.StartAsync(prompts);
        var sessions = host.Get<ISessionManager>();

        var ssh = (SshSession)await sessions.OpenAsync(await host.SaveConnectionAsync(ProtocolType.Ssh, 2222), default);
        Assert.Equal(SessionState.Connected, ssh.State);
        Assert.Equal("Mot de passe", Assert.Single(prompts.Credentials).SecretLabel);
        // The first connection meets an unrecorded host key, and the default AcceptAndSave
        // decision stores it for later connections.
        Assert.Equal(HostKeyStatus.Unknown, Assert.Single(prompts.HostKeys).Status);
        // The remote shell evaluates $TERM and the arithmetic expansion, so a match shows both the
        // terminal type of the PTY and that a real command ran.
        await RunAsync(ssh, "echo $TERM-$((6*7))", "xterm-256color-42");

        // This subscribes before sending exit so the server-side close cannot be missed, and the
        // task yields the message of that transition.
        var ended = WaitForStateAsync(ssh, SessionState.Disconnected);
        ssh.SendInput("exit\r");
        Assert.Equal("Session SSH terminée par le serveur.", await ended);

        await sessions.ReconnectAsync(ssh.Id, default);
        // There is still only one host-key prompt, because the reconnect matched the saved key
        // without asking again.
        Assert.Single(prompts.HostKeys);
        // stty prints rows and then columns, so a 100x40 resize reads back as "40 100".
        await RunAsync(ssh, "stty size", "40 100", columns: 100, rows: 40);
        await sessions.CloseAsync(ssh.Id, default);
        Assert.Equal(SessionState.Disconnected, ssh.State);
    }

    [Fact]
    public async Task Tunnel_CarriesBytesToLocalListener()
    {
        using var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        // This port is unbound again on return and then serves as the tunnel's local listening
        // port.
        var localPort = FreePort();
        var settings = new SshSettings { Tunnels = { new SshTunnel(localPort, "127.0.0.1", ((IPEndPoint)target.LocalEndpoint).Port) } };
        await using var host = await ProtocolTestHost.StartAsync(new TestPrompts(Password));
        var ssh = (SshSession)await host.Get<ISessionManager>().OpenAsync(await host.SaveConnectionAsync(ProtocolType.Ssh, 2222, settings.Serialize()), default);

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, localPort);
        await client.GetStream().WriteAsync("ping"u8.ToArray());
        // The forwarded connection arrives at the target listener, and WaitAsync fails the test
        // instead of letting it hang.
        using var accepted = await target.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var buffer = new byte[4];
        await accepted.GetStream().ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
        await ssh.DisconnectAsync(default);
    }

    [Fact]
    public async Task PrivateKeyWithPassphrase_AsksThePassphrase()
    {
        var directory = Directory.CreateTempSubdirectory("zt-ssh-key-").FullName;
        var keyPath = Path.Combine(directory, "id_ed25519");
        // -N sets the passphrase and -a 1 keeps the key-derivation rounds low; the private key is
        // written to keyPath, with keyPath.pub beside it.
        using (var keygen = Process.Start("ssh-keygen", ["-q", "-t", "ed25519", "-a", "1", "-N", "phrase-clé", "-C", "zt-test", "-f", keyPath]))
        {
            await keygen.WaitForExitAsync();
        }

        // The test server's own extra key file (tests/servers/sshd/start.sh).
        const string AuthorizedKeys = "/tmp/zt-sshd/authorized_keys";
        var publicKey = await File.ReadAllTextAsync(keyPath + ".pub");
        // This authorizes the new key on the test server, and the finally block removes exactly
        // this text again.
        await File.AppendAllTextAsync(AuthorizedKeys, publicKey);
        try
        {
            var prompts = new TestPrompts("phrase-clé");
            await using var host = await ProtocolTestHost.StartAsync(prompts);
            var settings = new SshSettings { AuthenticationMode = SshAuthenticationMode.PrivateKey, PrivateKeyPath = keyPath };

            var ssh = (SshSession)await host.Get<ISessionManager>().OpenAsync(await host.SaveConnectionAsync(ProtocolType.Ssh, 2222, settings.Serialize()), default);
            // Key authentication asks for the key's passphrase instead of a password, and
            // TestPrompts answers with the string it was given.
            Assert.Equal("Phrase secrète de la clé", Assert.Single(prompts.Credentials).SecretLabel);
            await RunAsync(ssh, "echo key-$((6*7))", "key-42");
            await ssh.DisconnectAsync(default);
        }
        finally
        {
            await File.WriteAllTextAsync(AuthorizedKeys, (await File.ReadAllTextAsync(AuthorizedKeys)).Replace(publicKey, string.Empty));
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public async Task RefusedHostKey_EndsTheAttemptWithThatReason()
    {
        await using var host = await ProtocolTestHost.StartAsync(new TestPrompts(Password) { Decision = HostKeyDecision.Reject });
        var sessions = host.Get<ISessionManager>();

        var error = await Assert.ThrowsAsync<ConnectionFailedException>(async () =>
            await sessions.OpenAsync(await host.SaveConnectionAsync(ProtocolType.Ssh, 2222), default));
        // The refusal surfaces as ConnectionFailedException naming the endpoint, while the session
        // stays registered in the Failed state.
        Assert.Equal("Connexion interrompue : la clé d'hôte de 127.0.0.1:2222 n'a pas été acceptée.", error.Message);
        Assert.Equal(SessionState.Failed, Assert.Single(sessions.Sessions).State);
    }

    /// <summary>Types a command as the terminal does (size first, Enter as CR) and waits for the text.</summary>
    private static async Task RunAsync(SshSession ssh, string command, string expected, int columns = 80, int rows = 24)
    {
        var output = new StringBuilder();
        // Continuations run asynchronously, so the awaiting test code does not resume inside the
        // event handler while the lock is held.
        var seen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<string> onOutput = (_, text) =>
        {
            lock (output)
            {
                // Output may arrive in several chunks from another thread, so the whole
                // accumulated text is searched; an expected string split across chunks still
                // matches.
                if (output.Append(text).ToString().Contains(expected, StringComparison.Ordinal))
                    seen.TrySetResult();
            }
        };
        ssh.OutputReceived += onOutput;
        // The resize comes before the command so that commands such as stty size see the requested
        // dimensions.
        ssh.Resize(columns, rows);
        ssh.SendInput(command + "\r");
        try
        {
            await seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // The handler is detached even on timeout, so later calls on the same session stop
            // appending to this buffer.
            ssh.OutputReceived -= onOutput;
        }
    }

    private static Task<string?> WaitForStateAsync(SshSession ssh, SessionState state)
    {
        var reached = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        ssh.StateChanged += (_, e) =>
        {
            if (e.Current == state)
                reached.TrySetResult(e.Message);
        };
        // The handler stays attached, but only the first matching transition sets the result;
        // after ten seconds a TimeoutException is thrown instead.
        return reached.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // The probe listener is disposed on return, which leaves the port unbound for the caller.
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
