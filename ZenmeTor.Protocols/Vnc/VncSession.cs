using System.Buffers.Binary;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Security;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Protocols.Vnc;

/// <summary>
/// Session VNC : client RFB (versions 3.3, 3.7 et 3.8) sur TCP. L'image du bureau distant est
/// tenue dans <see cref="Framebuffer"/>, que la vue affiche ; le pointeur et le clavier sont
/// transmis au serveur.
/// </summary>
public sealed class VncSession : IConnectionSession
{
    private const byte SecurityNone = 1;
    private const byte SecurityVncAuth = 2;
    private const int EncodingRaw = 0;

    private readonly IConnectionPrompts _prompts;
    private readonly StoredCredentialResolver _storedCredentials;
    private readonly ILogger<VncSession> _logger;
    private readonly object _writeLock = new();
    private System.Net.Sockets.TcpClient? _client;
    private System.Net.Sockets.NetworkStream? _stream;
    private CancellationTokenSource? _receiveCancellation;
    private Task? _receiveLoop;

    public VncSession(
        ConnectionEntry connection,
        VncSettings settings,
        IConnectionPrompts prompts,
        ILoggerFactory loggerFactory,
        StoredCredentialResolver storedCredentials)
    {
        Connection = connection;
        _prompts = prompts;
        _storedCredentials = storedCredentials;
        _logger = loggerFactory.CreateLogger<VncSession>();
    }

    public Guid Id { get; } = Guid.NewGuid();

    public ConnectionEntry Connection { get; }

    public ProtocolType Protocol => ProtocolType.Vnc;

    public SessionState State { get; private set; }

    public bool SupportsSuspend => false;

    /// <summary>Largeur du bureau distant en pixels, connue une fois connecté.</summary>
    public int FramebufferWidth { get; private set; }

    /// <summary>Hauteur du bureau distant en pixels, connue une fois connecté.</summary>
    public int FramebufferHeight { get; private set; }

    /// <summary>
    /// Image du bureau ligne par ligne, 4 octets par pixel (bleu, vert, rouge, inutilisé) ; à lire
    /// sous <see cref="FramebufferLock"/>.
    /// </summary>
    public byte[] Framebuffer { get; private set; } = [];

    /// <summary>Verrou de <see cref="Framebuffer"/> et de ses dimensions.</summary>
    public object FramebufferLock { get; } = new();

    public event EventHandler<SessionStateChangedEventArgs>? StateChanged;

    /// <summary>Levé hors du thread d'interface après chaque mise à jour, avec la zone modifiée.</summary>
    public event EventHandler<Rectangle>? FramebufferUpdated;

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        SetState(SessionState.Connecting, $"Connexion VNC en cours pour {Connection.Host}…");
        // A reconnect starts from a fresh socket; the previous one and its reader are released.
        await CloseAsync();

        var client = new System.Net.Sockets.TcpClient();
        try
        {
            await client.ConnectAsync(Connection.Host, Connection.Port, cancellationToken);
            await HandshakeAsync(client.GetStream(), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            client.Dispose();
            SetState(SessionState.Disconnected, "Connexion VNC annulée");
            throw;
        }
        catch (Exception exception)
        {
            client.Dispose();
            string message = exception switch
            {
                ConnectionFailedException => exception.Message,
                EndOfStreamException => "Le serveur VNC a fermé la connexion.",
                IOException or System.Net.Sockets.SocketException =>
                    $"Connexion VNC à {Connection.Host}:{Connection.Port} impossible : {exception.Message}",
                _ => $"Erreur du protocole VNC : {exception.Message}",
            };
            SetState(SessionState.Failed, message);
            throw exception as ConnectionFailedException ?? new ConnectionFailedException(message, exception);
        }

        _client = client;
        _stream = client.GetStream();
        _logger.LogInformation(
            "Session VNC {SessionId} connectée à {Host} ({Width}×{Height})",
            Id, Connection.Host, FramebufferWidth, FramebufferHeight);
        SetState(SessionState.Connected, $"Connecté à {Connection.Host} via VNC");

        // The first request asks for the whole screen; each update received then asks for the
        // next changes only.
        _receiveCancellation = new CancellationTokenSource();
        CancellationToken receiveToken = _receiveCancellation.Token;
        _receiveLoop = Task.Run(() => ReceiveAsync(client, receiveToken));
        RequestUpdate(incremental: false);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        if (_client is null)
        {
            return;
        }

        SetState(SessionState.Disconnecting);
        await CloseAsync();
        SetState(SessionState.Disconnected);
    }

    public Task SuspendAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("La suspension n'est pas prise en charge par VNC.");

    public Task ResumeAsync(CancellationToken cancellationToken) =>
        throw new NotSupportedException("La suspension n'est pas prise en charge par VNC.");

    public async ValueTask DisposeAsync() => await CloseAsync();

    /// <summary>
    /// Envoie la position du pointeur et l'état des boutons (bit 0 gauche, 1 milieu, 2 droit,
    /// 3 et 4 molette vers le haut et vers le bas).
    /// </summary>
    public void SendPointer(int x, int y, byte buttons)
    {
        var message = new byte[6];
        message[0] = 5;
        message[1] = buttons;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)x);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(4), (ushort)y);
        Send(message);
    }

    /// <summary>Envoie l'appui ou le relâchement d'une touche, désignée par son keysym X11.</summary>
    public void SendKey(uint keysym, bool down)
    {
        var message = new byte[8];
        message[0] = 4;
        message[1] = down ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), keysym);
        Send(message);
    }

    /// <summary>
    /// Version, sécurité puis initialisation (RFC 6143 §7.1 à §7.3), et choix du format des pixels
    /// et des encodages.
    /// </summary>
    private async Task HandshakeAsync(Stream stream, CancellationToken token)
    {
        // 3.8 and 3.7 are answered as such; any other 3.x server is spoken to in 3.3.
        string version = Encoding.ASCII.GetString(await ReadAsync(stream, 12, token));
        if (!version.StartsWith("RFB 003.", StringComparison.Ordinal) ||
            !int.TryParse(version.AsSpan(8, 3), out int serverMinor))
        {
            throw new ConnectionFailedException($"{Connection.Host} n'est pas un serveur VNC.");
        }

        int minor = serverMinor >= 8 ? 8 : serverMinor == 7 ? 7 : 3;
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"RFB 003.00{minor}\n"), token);

        int security;
        if (minor == 3)
        {
            // In 3.3 the server imposes the type; zero means refused, followed by the reason.
            security = (int)await ReadUInt32Async(stream, token);
            if (security == 0)
            {
                throw new ConnectionFailedException($"Connexion VNC refusée : {await ReadReasonAsync(stream, token)}");
            }
        }
        else
        {
            byte[] types = await ReadAsync(stream, (await ReadAsync(stream, 1, token))[0], token);
            if (types.Length == 0)
            {
                throw new ConnectionFailedException($"Connexion VNC refusée : {await ReadReasonAsync(stream, token)}");
            }

            security = types.Contains(SecurityNone) ? SecurityNone
                : types.Contains(SecurityVncAuth) ? SecurityVncAuth
                : 0;
            if (security != 0)
            {
                await stream.WriteAsync(new[] { (byte)security }, token);
            }
        }

        if (security == SecurityVncAuth)
        {
            byte[] challenge = await ReadAsync(stream, 16, token);
            await stream.WriteAsync(await AnswerChallengeAsync(challenge, token), token);
        }
        else if (security != SecurityNone)
        {
            throw new ConnectionFailedException(
                "Le serveur VNC demande une sécurité non prise en charge (seuls l'accès libre et le mot de passe VNC le sont).");
        }

        // The result always follows in 3.8; before 3.8 it follows the password only.
        if ((minor == 8 || security == SecurityVncAuth) && await ReadUInt32Async(stream, token) != 0)
        {
            string? reason = minor == 8 ? await ReadReasonAsync(stream, token) : null;
            string refusal = security == SecurityVncAuth ? "Mot de passe VNC refusé par le serveur" : "Connexion VNC refusée";
            throw new ConnectionFailedException(string.IsNullOrWhiteSpace(reason) ? $"{refusal}." : $"{refusal} ({reason}).");
        }

        // ClientInit: the desktop is shared with the other connected clients.
        await stream.WriteAsync(new byte[] { 1 }, token);
        byte[] init = await ReadAsync(stream, 24, token);
        int width = BinaryPrimitives.ReadUInt16BigEndian(init);
        int height = BinaryPrimitives.ReadUInt16BigEndian(init.AsSpan(2));
        int nameLength = (int)BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(20));
        // The desktop name that ends ServerInit is not shown.
        await ReadAsync(stream, nameLength, token);
        lock (FramebufferLock)
        {
            FramebufferWidth = width;
            FramebufferHeight = height;
            Framebuffer = new byte[width * height * 4];
        }

        // SetPixelFormat: 32 bits little-endian true colour with red, green, blue shifted 16, 8, 0,
        // i.e. bytes blue, green, red, unused, as the framebuffer keeps them. Then SetEncodings:
        // Raw.
        var setup = new byte[20 + 8];
        setup[4] = 32;
        setup[5] = 24;
        setup[7] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(setup.AsSpan(8), 255);
        BinaryPrimitives.WriteUInt16BigEndian(setup.AsSpan(10), 255);
        BinaryPrimitives.WriteUInt16BigEndian(setup.AsSpan(12), 255);
        setup[14] = 16;
        setup[15] = 8;
        setup[20] = 2;
        BinaryPrimitives.WriteUInt16BigEndian(setup.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32BigEndian(setup.AsSpan(24), EncodingRaw);
        await stream.WriteAsync(setup, token);
    }

    /// <summary>
    /// Chiffre le défi du serveur avec le mot de passe du coffre, ou à défaut celui que saisit
    /// l'utilisateur.
    /// </summary>
    private async Task<byte[]> AnswerChallengeAsync(byte[] challenge, CancellationToken token)
    {
        using ResolvedCredential? stored = await _storedCredentials.TryResolveAsync(Connection, token);
        using CredentialPromptResult? typed = stored is null || stored.Password.IsEmpty
            ? await _prompts.PromptCredentialAsync(
                new CredentialPromptRequest(
                    Connection.Name, Connection.Host, Connection.Username,
                    AskUsername: false, SecretLabel: "Mot de passe", ConnectionId: Connection.Id),
                token) ?? throw new OperationCanceledException(token)
            : null;
        ReadOnlySpan<char> password = typed is null ? stored!.Password : typed.Secret;

        // The DES key is the first 8 characters of the password, each byte with its bits in
        // reverse order (RFC 6143 §7.2.2).
        var key = new byte[8];
        for (int i = 0; i < Math.Min(8, password.Length); i++)
        {
            int value = (byte)password[i];
            int reversed = 0;
            for (int bit = 0; bit < 8; bit++)
            {
                reversed |= ((value >> bit) & 1) << (7 - bit);
            }

            key[i] = (byte)reversed;
        }

        try
        {
            using var des = DES.Create();
            des.Key = key;
            return des.EncryptEcb(challenge, PaddingMode.None);
        }
        finally
        {
            Array.Clear(key);
        }
    }

    /// <summary>Lit les messages du serveur jusqu'à la fermeture de la connexion.</summary>
    private async Task ReceiveAsync(System.Net.Sockets.TcpClient client, CancellationToken token)
    {
        try
        {
            Stream stream = client.GetStream();
            while (true)
            {
                byte type = (await ReadAsync(stream, 1, token))[0];
                switch (type)
                {
                    case 0:
                        await ReadUpdateAsync(stream, token);
                        RequestUpdate(incremental: true);
                        break;
                    case 1:
                        // SetColourMapEntries has no use in true colour; its entries are skipped.
                        byte[] colours = await ReadAsync(stream, 5, token);
                        await ReadAsync(stream, 6 * BinaryPrimitives.ReadUInt16BigEndian(colours.AsSpan(3)), token);
                        break;
                    case 2:
                        // Bell.
                        break;
                    case 3:
                        // ServerCutText: the remote clipboard is not taken over.
                        byte[] cut = await ReadAsync(stream, 7, token);
                        await ReadAsync(stream, (int)BinaryPrimitives.ReadUInt32BigEndian(cut.AsSpan(3)), token);
                        break;
                    default:
                        throw new InvalidDataException($"message inconnu ({type})");
                }
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Fermeture demandée par DisconnectAsync.
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Session VNC {SessionId} interrompue", Id);
            client.Dispose();
            SetState(SessionState.Failed, exception switch
            {
                EndOfStreamException => "Le serveur VNC a fermé la connexion.",
                IOException => "La connexion VNC a été interrompue.",
                _ => $"Erreur du protocole VNC : {exception.Message}",
            });
        }
    }

    /// <summary>Lit un FramebufferUpdate et reporte ses rectangles dans l'image.</summary>
    private async Task ReadUpdateAsync(Stream stream, CancellationToken token)
    {
        byte[] header = await ReadAsync(stream, 3, token);
        int count = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(1));
        var changed = Rectangle.Empty;
        for (int n = 0; n < count; n++)
        {
            byte[] rectangle = await ReadAsync(stream, 12, token);
            int x = BinaryPrimitives.ReadUInt16BigEndian(rectangle);
            int y = BinaryPrimitives.ReadUInt16BigEndian(rectangle.AsSpan(2));
            int width = BinaryPrimitives.ReadUInt16BigEndian(rectangle.AsSpan(4));
            int height = BinaryPrimitives.ReadUInt16BigEndian(rectangle.AsSpan(6));
            int encoding = BinaryPrimitives.ReadInt32BigEndian(rectangle.AsSpan(8));
            int rowBytes = width * 4;
            switch (encoding)
            {
                case EncodingRaw:
                    byte[] pixels = await ReadAsync(stream, rowBytes * height, token);
                    lock (FramebufferLock)
                    {
                        for (int row = 0; row < height; row++)
                        {
                            Buffer.BlockCopy(pixels, row * rowBytes, Framebuffer, ((y + row) * FramebufferWidth + x) * 4, rowBytes);
                        }
                    }

                    break;
                default:
                    throw new InvalidDataException($"encodage non demandé ({encoding})");
            }

            var area = new Rectangle(x, y, width, height);
            changed = changed.IsEmpty ? area : Rectangle.Union(changed, area);
        }

        if (!changed.IsEmpty)
        {
            FramebufferUpdated?.Invoke(this, changed);
        }
    }

    private void RequestUpdate(bool incremental)
    {
        var message = new byte[10];
        message[0] = 3;
        message[1] = incremental ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(6), (ushort)FramebufferWidth);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(8), (ushort)FramebufferHeight);
        Send(message);
    }

    /// <summary>
    /// Écrit un message client ; les écritures du lecteur et de l'interface ne se mêlent pas. Une
    /// connexion déjà coupée est signalée par le lecteur, l'écriture est alors abandonnée.
    /// </summary>
    private void Send(byte[] message)
    {
        if (_stream is not { } stream)
        {
            return;
        }

        try
        {
            lock (_writeLock)
            {
                stream.Write(message);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            _logger.LogDebug(exception, "Message VNC non envoyé");
        }
    }

    private async Task CloseAsync()
    {
        // The token is cancelled before the socket closes, so the reader takes the end for a
        // requested one.
        _receiveCancellation?.Cancel();
        _client?.Dispose();
        _client = null;
        _stream = null;
        if (_receiveLoop is { } loop)
        {
            await loop;
        }

        _receiveLoop = null;
        _receiveCancellation?.Dispose();
        _receiveCancellation = null;
    }

    private static async Task<byte[]> ReadAsync(Stream stream, int count, CancellationToken token)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, token);
        return buffer;
    }

    private static async Task<uint> ReadUInt32Async(Stream stream, CancellationToken token) =>
        BinaryPrimitives.ReadUInt32BigEndian(await ReadAsync(stream, 4, token));

    private static async Task<string> ReadReasonAsync(Stream stream, CancellationToken token) =>
        Encoding.UTF8.GetString(await ReadAsync(stream, (int)await ReadUInt32Async(stream, token), token));

    private void SetState(SessionState state, string? message = null)
    {
        SessionState old = State;
        if (old == state && message is null)
        {
            return;
        }

        State = state;
        StateChanged?.Invoke(this, new SessionStateChangedEventArgs(old, state, message));
    }
}
