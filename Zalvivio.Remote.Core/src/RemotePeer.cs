/*
 * Client side of a relayed remote-support link over a WebSocket that proves the device identity by
 * signing a server challenge and then starts the background receive loop exposed as Completion. A
 * string state guarded by sync moves a session from idle through requesting or consent, then
 * allowing, then active, then ending, and Reset returns it to idle. All socket writes go through
 * the sending semaphore, and session payloads are encrypted with the SessionCipher once one
 * exists. Account commands are request/reply pairs matched by a generated id and spaced at least
 * 150 ms apart. Id and Completion are set only after ConnectAsync finishes the handshake.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Zalvivio.Remote.Core;

public sealed partial class RemotePeer : IAsyncDisposable, ISessionChannel
{
    private ECDsa signingKey;
    private string deviceName;
    /// <summary>
    /// Hex SHA-256 of the expected server certificate; empty keeps the default TLS validation.
    /// </summary>
    private string pinnedFingerprint;
    private readonly ClientWebSocket socket;
    private readonly SemaphoreSlim sending;
    private readonly CancellationTokenSource lifetime;
    private readonly object sync;
    /// <summary>
    /// Disposables such as ephemeral key-agreement keys, disposed and cleared by Reset and disposed
    /// again by DisposeAsync.
    /// </summary>
    private readonly List<IDisposable> secrets;
    private ECDiffieHellman? ephemeral;
    private SessionCipher? cipher;
    private string session;
    private string remote;
    private string password;
    private string state;
    private string lastEndedSession;
    /// <summary>
    /// Empty means the password is generated; otherwise Reset restores this value instead of
    /// generating a new one.
    /// </summary>
    private string chosenAccessPassword;
    /// <summary>
    /// 0 or 1, switched by Interlocked so disposal runs only once.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Pending account replies keyed by command id; CommandAsync removes its entry in a finally
    /// block whether or not a reply came.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<AccountReply>> commands;
    private readonly SemaphoreSlim accountCommands;
    /// <summary>
    /// Time of the last account command, used to keep commands at least 150 ms apart.
    /// </summary>
    private DateTime lastCommand;
    private bool permanentPending;
    /// <summary>
    /// Upper bound on what ApproveAsync grants; each requested flag is ANDed with it.
    /// </summary>
    private PermissionSet maximum;

    public RemotePeer(ECDsa identity, string name, string certificatePin = "")
    {
        signingKey = identity;
        deviceName = name;
        pinnedFingerprint = certificatePin;
        socket = new ClientWebSocket();
        sending = new SemaphoreSlim(1);
        lifetime = new CancellationTokenSource();
        sync = new object();
        secrets = [];
        session = "";
        remote = "";
        password = "";
        state = "idle";
        lastEndedSession = "";
        chosenAccessPassword = "";
        commands = [];
        accountCommands = new SemaphoreSlim(1);
        maximum = new PermissionSet(true, true);
        RemoteUserId = "";
        RemoteUserEmail = "";
        RemoteUserRole = "";
        Permissions = new PermissionSet(true, false);
        Id = "";
        TemporaryPassword = AccessPassword.Generate();
    }

    public event Action<string>? Status;
    public event Action<string>? ConsentRequested;
    public event Action? Started;
    public event Action? Ended;
    public event Action<SessionData>? Data;
    public event Action? Ready;
    public Task Completion { get; private set; } = null!;
    public bool RequiresLocalConsent { get; private set; }
    public AccountInfo? Account { get; private set; }
    public DateTime AccountAuthenticatedAt { get; private set; }
    public string RemoteUserId { get; private set; }
    public string RemoteUserEmail { get; private set; }
    public string RemoteUserRole { get; private set; }
    public string RemoteDeviceId => remote;
    public string SessionId { get { lock (sync) return session; } }
    public PermissionSet Permissions { get; private set; }
    public Func<string, string, PermanentAccess?>? ResolvePermanent { get; set; }
    public Func<bool>? CanHostSession { get; set; }

    /// <summary>
    /// True only while the socket is open and the receive loop has been started and has not
    /// finished.
    /// </summary>
    public bool Connected => socket.State == WebSocketState.Open && Completion is not null && !Completion.IsCompleted;

    public string Id { get; private set; }
    public bool IsHost { get; private set; }
    public bool Active { get { lock (sync) return state == "active"; } }
    public string TemporaryPassword { get; private set; }

    public async Task ConnectAsync(Uri uri)
    {
        // Only TLS WebSocket URIs are accepted.
        if (uri.Scheme != "wss") throw new InvalidOperationException("O servidor deve utilizar wss:// com certificado TLS confiável.");
        if (pinnedFingerprint != "")
        {
            // 64 characters is the hex length of a 32-byte SHA-256 digest.
            if (pinnedFingerprint.Length != 64 || !pinnedFingerprint.All(char.IsAsciiHexDigit)) throw new InvalidOperationException("Fingerprint TLS SHA-256 inválido.");
            // With a pin set, chain errors are tolerated but any other policy error fails; the
            // certificate must be within its validity window and its raw-byte SHA-256 must equal
            // the pin, compared in fixed time.
            socket.Options.RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                cert is not null && (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0 &&
                DateTime.UtcNow >= cert.GetEffectiveDateStringAsUtc() && DateTime.UtcNow <= cert.GetExpirationDateStringAsUtc() &&
                CryptographicOperations.FixedTimeEquals(SHA256.HashData(cert.GetRawCertData()), Convert.FromHexString(pinnedFingerprint));
        }
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(30);
        // One 20-second budget covers connecting and both handshake reads, and it is linked to
        // lifetime so disposal also cancels it.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        await socket.ConnectAsync(uri, deadline.Token);
        var challenge = Protocol.Parse<Packet>(await Protocol.ReceiveAsync(socket, deadline.Token) ?? throw new IOException());
        if (challenge.Kind != "identity-challenge") throw new InvalidDataException("Servidor incompatível.");
        // Signs the decoded challenge bytes with ECDSA over SHA-256 and sends the public key as
        // SubjectPublicKeyInfo alongside the device name.
        await Send(new Packet("register", Convert.ToBase64String(signingKey.SignData(Convert.FromBase64String(challenge.Data), HashAlgorithmName.SHA256)), "", deviceName, Convert.ToBase64String(signingKey.ExportSubjectPublicKeyInfo()), "", "", false, true, true, ""));
        var response = Protocol.Parse<Packet>(await Protocol.ReceiveAsync(socket, deadline.Token) ?? throw new IOException());
        if (response.Kind != "ready") throw new InvalidDataException("Identidade recusada.");
        // The server's assigned device id arrives in the Target field of the ready packet.
        Id = response.Target;
        // The receive loop starts only after the handshake so it never competes with the handshake
        // reads.
        Completion = Task.Run(ReceiveLoop);
        Ready?.Invoke();
        Status?.Invoke("Disponível para suporte");
    }

    public void RotatePassword()
    {
        lock (sync)
        {
            if (state != "idle") throw new InvalidOperationException("Encerre a solicitação atual antes de trocar a senha.");
            // Clearing the chosen password makes later resets generate fresh ones again.
            chosenAccessPassword = "";
            TemporaryPassword = AccessPassword.Generate();
        }
    }

    public void SetAccessPassword(string value)
    {
        AccessPassword.Validate(value);
        lock (sync)
        {
            if (state != "idle") throw new InvalidOperationException("Encerre a sessão antes de definir a senha.");
            // Stored in both fields so Reset keeps offering this password after a session ends.
            chosenAccessPassword = TemporaryPassword = value;
        }
    }

    public bool HasCustomAccessPassword => chosenAccessPassword != "";

    public async Task<T> CommandAsync<T>(string command, object? data = null, bool raw = false)
    {
        // Only one account command runs at a time.
        await accountCommands.WaitAsync(lifetime.Token);
        try
        {
            // If the previous command was sent 40 ms ago, the wait is 150 - 40 = 110 ms; a
            // negative result means no delay.
            var wait = TimeSpan.FromMilliseconds(150) - (DateTime.UtcNow - lastCommand);
            if (wait > TimeSpan.Zero) await Task.Delay(wait, lifetime.Token);
            lastCommand = DateTime.UtcNow;
            var id = Guid.NewGuid().ToString("N");
            // Continuations run asynchronously, so whoever completes the reply does not execute
            // the caller's remaining code inline.
            var result = new TaskCompletionSource<AccountReply>(TaskCreationOptions.RunContinuationsAsynchronously);
            commands[id] = result;
            try
            {
                // With raw set, data must be a string and is sent as is; otherwise it is
                // serialized as JSON.
                await Send(new Packet("account-" + command, "", id, "", raw ? (string?)data ?? "" : JsonSerializer.Serialize(data, Protocol.Json), "", "", false, true, true, ""));
                // Throws TimeoutException if no reply arrives within 25 seconds.
                var reply = await result.Task.WaitAsync(TimeSpan.FromSeconds(25), lifetime.Token);
                if (!reply.Success) throw new InvalidOperationException(reply.Error);
                var value = JsonSerializer.Deserialize<T>(reply.Json, Protocol.Json)!;
                // For login and register, T must be AccountInfo or the cast throws.
                if (command is "login" or "register") { Account = (AccountInfo)(object)value!; AccountAuthenticatedAt = DateTime.UtcNow; }
                if (command == "logout") { Account = null; AccountAuthenticatedAt = default; }
                return value;
            }
            finally { commands.TryRemove(id, out _); }
        }
        finally { accountCommands.Release(); }
    }
    public Task RequestConsentAsync(string target) => RequestAsync(target, "", false, true);

    public async Task RequestAsync(string target, string secret, bool permanent = false, bool localConsent = false)
    {
        // Non-digits are stripped, so "123 456-789 012" becomes "123456789012".
        target = new string(target.Where(char.IsAsciiDigit).ToArray());
        if (target.Length != 12 || target == Id) throw new InvalidOperationException("Informe o ID de 12 dígitos do outro computador.");
        secret = secret.Trim();
        if (localConsent && permanent) throw new InvalidOperationException("Aceite local não é acesso permanente.");
        if (!localConsent)
        {
            // A permanent pairing secret must be exactly 32 characters; a temporary password must
            // be 12 to 64 characters with no whitespace. Local-consent requests skip both checks.
            if (permanent) { if (secret.Length != 32) throw new InvalidOperationException("Pareamento permanente inválido."); }
            else if (secret.Length is < 12 or > 64 || secret.Any(char.IsWhiteSpace)) throw new InvalidOperationException("Informe a senha de acesso fornecida pelo outro computador (12 a 64 caracteres).");
        }
        string announcement;
        lock (sync)
        {
            if (state != "idle") throw new InvalidOperationException("Já existe uma solicitação ou sessão.");
            IsHost = false;
            state = "requesting";
            remote = target;
            password = secret.Trim();
            permanentPending = permanent;
            // A fresh P-256 key per request, tracked in secrets so Reset disposes it.
            ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            secrets.Add(ephemeral);
            announcement = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo());
            RequiresLocalConsent = localConsent;
            if (localConsent)
            {
                // For local consent the shared password is replaced by a fixed context and the
                // public key is signed together with both device ids.
                password = ConsentHandshake.Context;
                announcement = ConsentHandshake.Sign(signingKey, announcement, "", Id, target);
            }
        }
        try
        {
            await Send(new Packet("request", target, "", "", announcement, "", "", permanent, true, true, ""));
            Status?.Invoke("Solicitando conexão…");
        }
        catch
        {
            // A failed send returns the peer to idle before the exception propagates.
            Reset();
            throw;
        }
    }

    public async Task ApproveAsync(PermissionSet? permissions = null)
    {
        // Only a host in the consent state can approve; moving to allowing stops a second
        // approval.
        lock (sync) { if (!IsHost || state != "consent") return; state = "allowing"; }
        var requested = permissions ?? new PermissionSet(true, false);
        // Example: requesting (true, true) against a maximum of (true, false) grants (true,
        // false).
        Permissions = new PermissionSet(requested.Control && maximum.Control, requested.Files && maximum.Files);
        await SendSecure("allow", new SessionData("approved", JsonSerializer.Serialize(Permissions, Protocol.Json), 0, 0, 0, false, -1), "");
        // If the state changed while the allow packet was sent, the session is not marked active.
        lock (sync) { if (state != "allowing") return; state = "active"; }
        Status?.Invoke("SESSÃO ATIVA — tela, mouse e teclado compartilhados");
        Started?.Invoke();
    }

    public async Task EndAsync(string reason = "")
    {
        string current;
        // The session id is captured under the lock, and the ending state makes repeat calls
        // return early.
        lock (sync) { if (state is "idle" or "ending") return; state = "ending"; current = session; }
        // Ended is raised before the end packet is sent.
        Ended?.Invoke();
        await Send(new Packet("end", "", current, reason, "", "", "", false, true, true, ""));
    }

    public async Task SendDataAsync(SessionData data, string? expectedSession = null)
    {
        // Order is the semaphore first, then the lock, matching SendSecure.
        await sending.WaitAsync(lifetime.Token);
        try
        {
            Packet frame;
            lock (sync)
            {
                // Lets a caller detect that the session it was working on has been replaced.
                if (expectedSession is not null && session != expectedSession) throw new OperationCanceledException("A sessão foi substituída.");
                // Data outside an active session is dropped without error.
                if (state != "active" || cipher is null) return;
                ValidateData(data, true);
                // Encrypting under the lock keeps cipher and session id consistent with each
                // other.
                frame = new Packet("data", "", session, "", cipher.Encrypt(data), "", "", false, true, true, "");
            }
            await Protocol.SendAsync(socket, frame, lifetime.Token);
        }
        finally { sending.Release(); }
    }

    private async Task SendSecure(string kind, SessionData data, string publicKey = "")
    {
        await sending.WaitAsync(lifetime.Token);
        try
        {
            Packet frame;
            lock (sync)
            {
                // Unlike SendDataAsync this also sends in the allowing state, which is what lets
                // the approval go out before the session is active.
                if (cipher is null || state is "idle" or "ending") return;
                frame = new Packet(kind, publicKey, session, publicKey, cipher.Encrypt(data), "", "", false, true, true, "");
            }
            await Protocol.SendAsync(socket, frame, lifetime.Token);
        }
        finally { sending.Release(); }
    }

    private async Task Send(Packet packet)
    {
        await sending.WaitAsync(lifetime.Token);
        try { await Protocol.SendAsync(socket, packet, lifetime.Token); }
        finally { sending.Release(); }
    }

    private void Reset()
    {
        lock (sync)
        {
            // Remembers the ended session id before it is cleared.
            if (session != "") lastEndedSession = session;
            state = "idle";
            session = remote = password = "";
            cipher = null;
            TemporaryPassword = chosenAccessPassword != "" ? chosenAccessPassword : AccessPassword.Generate();
            Permissions = new PermissionSet(true, false);
            RequiresLocalConsent = false;
            // Disposes the ephemeral keys created by RequestAsync.
            foreach (var secret in secrets) secret.Dispose();
            secrets.Clear();
        }
        // Raised outside the lock, so handlers cannot block other lock holders.
        Ended?.Invoke();
    }

    private void ValidateData(SessionData data, bool outgoing)
    {
        if (data.Kind.StartsWith("file-", StringComparison.Ordinal) && !Permissions.Files) throw new InvalidDataException("Transferência de arquivos não autorizada.");
        // True when the message is sent by the host, that is, outgoing on the host or incoming on
        // the viewer. Example: a viewer receiving "frame" has outgoing false and IsHost false, so
        // hostMessage is true and the frame passes.
        var hostMessage = outgoing ? IsHost : !IsHost;
        if (data.Kind == "frame-ack" && hostMessage) throw new InvalidDataException("Direção da confirmação de quadro inválida.");
        if (data.Kind is "key" or "move" or "wheel" or "button")
        {
            // Input events must flow from viewer to host and need the Control permission.
            if (hostMessage || !Permissions.Control) throw new InvalidDataException("Controle não autorizado.");
        }
        if ((data.Kind is "frame" or "frame-region" or "monitors" or "permanent-grant") && !hostMessage) throw new InvalidDataException("Direção de mensagem inválida.");
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancelling and aborting end the receive loop, which is awaited before the keys and
        // socket are disposed.
        lifetime.Cancel();
        socket.Abort();
        if (Completion is not null) await Completion;
        foreach (var secret in secrets) secret.Dispose();
        socket.Dispose();
        lifetime.Dispose();
    }

    public void AbortConnection()
    {
        // Unlike DisposeAsync, this only stops the connection and leaves disposal to DisposeAsync.
        if (Volatile.Read(ref disposed) != 0) return;
        try
        {
            lifetime.Cancel();
            socket.Abort();
        }
        catch (ObjectDisposedException)
        {
            // The complete disposal path may win after the guard above.
        }
    }
}
