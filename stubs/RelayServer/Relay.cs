// Stand-in for the relay server: identity challenge, account commands, session requests, relaying
// in order, end handling and history, as ../shared/PROTOCOL.md sections 1-3 give them. State is
// kept in memory only.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zalvivio.Remote.Core;

namespace Zalvivio.Remote.RelayServer;

public sealed class Relay
{
    private sealed class Connection(WebSocket socket, string id)
    {
        private readonly SemaphoreSlim sending = new(1);
        public WebSocket Socket { get; } = socket;
        public string Id { get; } = id;
        public Account? Account { get; set; }

        public async Task Send(Packet packet)
        {
            await sending.WaitAsync();
            try { await Protocol.SendAsync(Socket, packet, CancellationToken.None); }
            catch (Exception) { }
            finally { sending.Release(); }
        }
    }

    private sealed class Account
    {
        public required string Id, Tenant, Email, Name, Role;
        public required byte[] Salt, Hash;
        public bool Enabled = true;
        public int Version;
        public AccountInfo Info => new(Id, Tenant, Email, Name, Role, Version);
    }

    private sealed class Device(string id, string name)
    {
        public string Id = id, Name = name, Owner = "";
        public bool Revoked;
    }

    private sealed record Grant(string DeviceId, string AccountId, string Email, string RequesterDevice, bool Control, bool Files, bool Permanent);

    private sealed class Session
    {
        public required string Id, AccountId, Email, DeviceId, Mode, Started;
        public required Connection Technician, Host;
        public string Ended = "", Result = "requested";
        public bool Open = true;
    }

    private sealed record Invitation(string Email, string Tenant, DateTimeOffset Expires);

    private readonly object gate = new();
    private readonly Dictionary<string, Connection> connections = [];
    private readonly Dictionary<string, Account> accounts = [];
    private readonly Dictionary<string, Device> devices = [];
    private readonly Dictionary<(string Account, string Device), string> favorites = [];
    private readonly List<Grant> grants = [];
    private readonly List<Session> sessions = [];
    private readonly Dictionary<string, Invitation> invitations = [];

    public async Task Serve(WebSocket socket, CancellationToken ct)
    {
        var challenge = RandomNumberGenerator.GetBytes(32);
        await Protocol.SendAsync(socket, new Packet("identity-challenge", Data: Convert.ToBase64String(challenge)), ct);
        string id;
        try
        {
            var register = Protocol.Parse<Packet>(await Protocol.ReceiveAsync(socket, ct) ?? throw new IOException());
            var key = Convert.FromBase64String(register.Data);
            using var identity = ECDsa.Create();
            identity.ImportSubjectPublicKeyInfo(key, out _);
            if (register.Kind != "register" || !identity.VerifyData(challenge, Convert.FromBase64String(register.Target), HashAlgorithmName.SHA256)) throw new CryptographicException();
            id = Protocol.DeviceId(key);
            lock (gate)
            {
                if (!devices.TryGetValue(id, out var device)) devices[id] = new Device(id, register.Text);
                else if (device.Owner == "") device.Name = register.Text;
            }
        }
        catch (Exception x) when (x is CryptographicException or FormatException or InvalidDataException or JsonException or IOException or WebSocketException)
        {
            if (socket.State == WebSocketState.Open) await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Identidade recusada.", ct);
            return;
        }
        var connection = new Connection(socket, id);
        Connection? replaced;
        lock (gate)
        {
            connections.TryGetValue(id, out replaced);
            connections[id] = connection;
        }
        // The replaced connection's own loop ends its session when its socket goes.
        replaced?.Socket.Abort();
        await connection.Send(new Packet("ready", id));
        try
        {
            while (true)
            {
                var message = await Protocol.ReceiveAsync(socket, ct);
                if (message is null) break;
                await Handle(connection, Protocol.Parse<Packet>(message));
            }
        }
        catch (Exception x) when (x is WebSocketException or OperationCanceledException or InvalidDataException or JsonException) { }
        finally
        {
            var outbox = new List<(Connection, Packet)>();
            lock (gate)
            {
                if (connections.GetValueOrDefault(id) == connection) connections.Remove(id);
                foreach (var session in sessions.Where(s => s.Open && (s.Technician == connection || s.Host == connection)).ToList())
                    Close(session, "Conexão do outro computador interrompida.", outbox, "interrupted");
            }
            await Deliver(outbox);
        }
    }

    private async Task Handle(Connection connection, Packet packet)
    {
        var outbox = new List<(Connection, Packet)>();
        lock (gate)
        {
            if (packet.Kind.StartsWith("account-", StringComparison.Ordinal))
            {
                AccountReply reply;
                try { reply = new AccountReply(true, "", JsonSerializer.Serialize(Command(connection, packet.Kind["account-".Length..], packet.Data, outbox), Protocol.Json)); }
                catch (Exception x) when (x is InvalidOperationException or JsonException or ArgumentException)
                {
                    reply = new AccountReply(false, x is InvalidOperationException ? x.Message : "Pedido inválido.", "\"\"");
                }
                outbox.Add((connection, new Packet("account-reply", "", packet.Session, "", JsonSerializer.Serialize(reply, Protocol.Json))));
            }
            else if (packet.Kind == "request") Request(connection, packet, outbox);
            else if (packet.Kind == "end") End(connection, packet, outbox);
            else if (packet.Kind is "challenge" or "proof" or "allow" or "data") Forward(connection, packet, outbox);
        }
        await Deliver(outbox);
    }

    private static async Task Deliver(List<(Connection To, Packet Packet)> outbox)
    {
        foreach (var (to, packet) in outbox) await to.Send(packet);
    }

    private void Request(Connection technician, Packet packet, List<(Connection, Packet)> outbox)
    {
        var account = technician.Account;
        devices.TryGetValue(packet.Target, out var device);
        var host = connections.GetValueOrDefault(packet.Target);
        var matching = grants.Where(g => g.DeviceId == packet.Target && g.AccountId == account?.Id && (g.RequesterDevice == "" || g.RequesterDevice == technician.Id))
            .OrderByDescending(g => g.Permanent).FirstOrDefault();
        var reason =
            account is null ? "Entre com uma conta antes de solicitar acesso." :
            device is null ? "ID desconhecido." :
            host is null ? "O computador está offline." :
            device.Revoked ? "Este computador foi revogado." :
            host == technician ? "Não é possível acessar este mesmo computador." :
            sessions.Any(s => s.Open && (s.Host == host || s.Technician == host)) ? "O computador está ocupado com outra sessão." :
            packet.Permanent && (device.Owner == "" || matching is not { Permanent: true }) ? "Acesso permanente não autorizado para esta conta." : "";
        if (reason != "")
        {
            outbox.Add((technician, new Packet("end", "", "", reason)));
            return;
        }
        var session = new Session
        {
            Id = Guid.NewGuid().ToString("N"), AccountId = account!.Id, Email = account.Email, DeviceId = packet.Target,
            Mode = packet.Permanent ? "permanent" : "assisted", Started = DateTimeOffset.UtcNow.ToString("o"), Technician = technician, Host = host!
        };
        sessions.Add(session);
        outbox.Add((host!, new Packet("request", technician.Id, session.Id, "", packet.Data, account.Id, account.Email, packet.Permanent,
            matching?.Control ?? true, matching?.Files ?? true, account.Role)));
    }

    private void End(Connection connection, Packet packet, List<(Connection, Packet)> outbox)
    {
        // An end without a session id from a requester ends its pending request.
        var session = sessions.FirstOrDefault(s => s.Open && (packet.Session == ""
            ? s.Technician == connection
            : s.Id == packet.Session && (s.Technician == connection || s.Host == connection)));
        if (session is null) outbox.Add((connection, new Packet("end", "", packet.Session, packet.Text)));
        else Close(session, packet.Text, outbox);
    }

    private void Forward(Connection connection, Packet packet, List<(Connection, Packet)> outbox)
    {
        var session = sessions.FirstOrDefault(s => s.Open && s.Id == packet.Session && (s.Technician == connection || s.Host == connection));
        if (session is null) return;
        if (packet.Kind == "allow" && connection == session.Host) session.Result = "authorized";
        outbox.Add((connection == session.Host ? session.Technician : session.Host, packet));
    }

    private static void Close(Session session, string reason, List<(Connection, Packet)> outbox, string? result = null)
    {
        session.Open = false;
        session.Ended = DateTimeOffset.UtcNow.ToString("o");
        session.Result = result ?? (session.Result == "authorized" ? "completed" : "not_authorized");
        outbox.Add((session.Technician, new Packet("end", "", session.Id, reason)));
        outbox.Add((session.Host, new Packet("end", "", session.Id, reason)));
    }

    private void CloseWhere(Func<Session, bool> match, string reason, List<(Connection, Packet)> outbox)
    {
        foreach (var session in sessions.Where(s => s.Open && match(s)).ToList()) Close(session, reason, outbox);
    }

    private object Command(Connection connection, string command, string data, List<(Connection, Packet)> outbox)
    {
        if (command == "register") return Register(connection, Parse<Credentials>(data));
        if (command == "login")
        {
            var credentials = Parse<Credentials>(data);
            var found = accounts.Values.FirstOrDefault(a => a.Email.Equals(credentials.Email.Trim(), StringComparison.OrdinalIgnoreCase));
            if (found is null || !found.Enabled || !Matches(found, credentials.Password)) throw new InvalidOperationException("E-mail ou senha incorretos.");
            connection.Account = found;
            return found.Info;
        }
        var account = connection.Account ?? throw new InvalidOperationException("Entre com uma conta primeiro.");
        switch (command)
        {
            case "logout":
                connection.Account = null;
                return "";
            case "claim":
                var own = devices[connection.Id];
                own.Owner = account.Id;
                if (data.Trim() != "") own.Name = data.Trim();
                return "";
            case "devices":
                return devices.Values.Select(d => (Device: d, Grant: grants.Where(g => g.DeviceId == d.Id && g.AccountId == account.Id).OrderByDescending(g => g.Permanent).FirstOrDefault(),
                        Favorite: favorites.TryGetValue((account.Id, d.Id), out var alias), Alias: alias ?? ""))
                    .Where(e => e.Device.Owner == account.Id || e.Favorite || e.Grant is not null)
                    .Select(e => new DeviceInfo(e.Device.Id, e.Device.Name, connections.ContainsKey(e.Device.Id), e.Device.Owner == account.Id,
                        e.Device.Owner == account.Id || e.Grant?.Control == true, e.Device.Owner == account.Id || e.Grant?.Files == true, e.Grant?.Permanent ?? false,
                        e.Favorite, e.Alias, e.Device.Revoked)).ToList();
            case "favorite":
                var favorite = Parse<FavoriteRequest>(data);
                if (!devices.ContainsKey(favorite.DeviceId)) throw new InvalidOperationException("Computador desconhecido.");
                if (favorite.Favorite) favorites[(account.Id, favorite.DeviceId)] = favorite.Alias;
                else favorites.Remove((account.Id, favorite.DeviceId));
                return "";
            case "grants":
                var listed = Owned(account, data);
                return grants.Where(g => g.DeviceId == listed.Id).Select(g => new GrantInfo(g.Email, g.RequesterDevice, g.Control, g.Files, g.Permanent)).ToList();
            case "grant":
                var request = Parse<GrantRequest>(data);
                Owned(account, request.DeviceId);
                var grantee = accounts.Values.FirstOrDefault(a => a.Email.Equals(request.Email.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("Conta não encontrada.");
                grants.RemoveAll(g => g.DeviceId == request.DeviceId && g.AccountId == grantee.Id && g.RequesterDevice == request.RequesterDevice);
                grants.Add(new Grant(request.DeviceId, grantee.Id, grantee.Email, request.RequesterDevice, request.Control, request.Files, request.Permanent));
                return grantee.Id;
            case "revoke":
                var revoked = Parse<GrantRequest>(data);
                Owned(account, revoked.DeviceId);
                var removed = grants.Where(g => g.DeviceId == revoked.DeviceId && g.Email.Equals(revoked.Email.Trim(), StringComparison.OrdinalIgnoreCase) && g.RequesterDevice == revoked.RequesterDevice).ToList();
                grants.RemoveAll(removed.Contains);
                CloseWhere(s => s.DeviceId == revoked.DeviceId && removed.Any(g => g.AccountId == s.AccountId), "Permissão revogada pelo proprietário.", outbox);
                return "";
            case "history":
                return sessions.Where(s => s.AccountId == account.Id || devices[s.DeviceId].Owner == account.Id).Reverse()
                    .Select(s => new HistoryInfo(s.Id, s.DeviceId, s.Email, s.Mode, s.Started, s.Ended, s.Result)).ToList();
            case "revoke-session":
                var id = Parse<string>(data);
                var session = sessions.FirstOrDefault(s => s.Open && s.Id == id) ?? throw new InvalidOperationException("Sessão não encontrada ou já encerrada.");
                if (session.AccountId != account.Id && session.Host.Account != account && devices[session.DeviceId].Owner != account.Id)
                    throw new InvalidOperationException("Sem permissão para encerrar esta sessão.");
                Close(session, "Sessão encerrada pela conta.", outbox);
                return "";
            case "invite":
                var invitation = Parse<InvitationRequest>(data);
                if (!invitation.Email.Contains('@')) throw new InvalidOperationException("E-mail inválido.");
                var code = Protocol.Password();
                invitations[code] = new Invitation(invitation.Email.Trim(), account.Tenant, DateTimeOffset.UtcNow.AddHours(24));
                return code;
            case "member":
                var member = Parse<MemberRequest>(data);
                var target = accounts.Values.FirstOrDefault(a => a.Tenant == account.Tenant && a.Email.Equals(member.Email.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("Membro não encontrado nesta organização.");
                target.Enabled = member.Enabled;
                if (!member.Enabled)
                {
                    foreach (var signedIn in connections.Values.Where(c => c.Account == target)) signedIn.Account = null;
                    CloseWhere(s => s.AccountId == target.Id, "Conta desativada.", outbox);
                }
                return "";
            case "password":
                var change = Parse<PasswordChange>(data);
                if (!Matches(account, change.Current)) throw new InvalidOperationException("Senha atual incorreta.");
                if (change.NewPassword.Length < 14) throw new InvalidOperationException("A nova senha deve ter pelo menos 14 caracteres.");
                account.Hash = Hash(change.NewPassword, account.Salt);
                account.Version++;
                foreach (var other in connections.Values.Where(c => c != connection && c.Account == account)) other.Account = null;
                return "";
            case "revoke-device":
            case "restore-device":
                var device = Owned(account, data);
                device.Revoked = command == "revoke-device";
                if (device.Revoked) CloseWhere(s => s.DeviceId == device.Id, "Computador revogado pelo proprietário.", outbox);
                return "";
            default:
                throw new InvalidOperationException("Comando desconhecido.");
        }
    }

    private AccountInfo Register(Connection connection, Credentials credentials)
    {
        var email = credentials.Email.Trim();
        if (!email.Contains('@')) throw new InvalidOperationException("E-mail inválido.");
        if (accounts.Values.Any(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("E-mail já cadastrado.");
        if (credentials.Password.Length < 14) throw new InvalidOperationException("A senha deve ter pelo menos 14 caracteres.");
        var tenant = Guid.NewGuid().ToString("N");
        if (credentials.Invitation != "")
        {
            if (!invitations.TryGetValue(credentials.Invitation.Trim(), out var invitation) || invitation.Expires < DateTimeOffset.UtcNow ||
                !invitation.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Convite inválido ou expirado.");
            invitations.Remove(credentials.Invitation.Trim());
            tenant = invitation.Tenant;
        }
        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account
        {
            Id = Guid.NewGuid().ToString("N"), Tenant = tenant, Email = email, Name = credentials.Name.Trim() == "" ? email : credentials.Name.Trim(),
            Role = "client", Salt = salt, Hash = Hash(credentials.Password, salt)
        };
        accounts[account.Id] = account;
        connection.Account = account;
        return account.Info;
    }

    private Device Owned(Account account, string deviceId) =>
        devices.TryGetValue(deviceId.Trim(), out var device) && device.Owner == account.Id ? device : throw new InvalidOperationException("Somente o proprietário do computador pode fazer isso.");

    private static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 50_000, HashAlgorithmName.SHA256, 32);

    private static bool Matches(Account account, string password) => CryptographicOperations.FixedTimeEquals(Hash(password, account.Salt), account.Hash);

    private static T Parse<T>(string data) => JsonSerializer.Deserialize<T>(data, Protocol.Json) ?? throw new InvalidOperationException("Pedido inválido.");
}
