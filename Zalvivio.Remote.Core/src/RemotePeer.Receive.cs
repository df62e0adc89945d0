using System.Security.Cryptography;
using System.Text.Json;

namespace Zalvivio.Remote.Core;

public sealed partial class RemotePeer
{
    /// <summary>
    /// The only reader of the socket. Handlers are awaited, so packets are handled one at a time in
    /// arrival order and a slow handler delays the next packet.
    /// </summary>
    private async Task ReceiveLoop()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                // Returns null on a Close frame, which ends the loop.
                var message = await Protocol.ReceiveAsync(socket, lifetime.Token);
                if (message is null) break;
                Packet packet;
                // A packet that does not parse is dropped; the connection itself goes on.
                try { packet = Protocol.Parse<Packet>(message); }
                catch (JsonException) { continue; }
                switch (packet.Kind)
                {
                    case "account-reply": Reply(packet); break;
                    case "request": await Requested(packet); break;
                    case "challenge": await Challenged(packet); break;
                    case "proof": await Proved(packet); break;
                    case "allow": await Allowed(packet); break;
                    case "data": await Received(packet); break;
                    case "end": Finished(packet); break;
                }
            }
        }
        catch (Exception)
        {
            // A closed, aborted or broken connection ends the loop normally, so Completion never
            // faults.
        }
        finally
        {
            bool running;
            // Reset runs only for a request or session in progress, so an idle disconnect raises
            // no Ended.
            lock (sync) running = state != "idle";
            if (running)
            {
                Reset();
                Status?.Invoke("Conexão com o servidor perdida.");
            }
            // Waiting commands fail at once instead of waiting for their 25-second timeout.
            foreach (var waiting in commands.Values) waiting.TrySetException(new IOException("Conexão com o servidor perdida."));
        }
    }

    private void Reply(Packet packet)
    {
        // A reply whose command already timed out or finished is ignored.
        if (!commands.TryGetValue(packet.Session, out var waiting)) return;
        try { waiting.TrySetResult(JsonSerializer.Deserialize<AccountReply>(packet.Data, Protocol.Json) ?? throw new InvalidDataException()); }
        catch (Exception x) when (x is JsonException or InvalidDataException) { waiting.TrySetException(new InvalidDataException("Resposta de conta inválida.", x)); }
    }

    /// <summary>
    /// Host side of a request: pick the secret by mode, claim the idle state, then answer with an
    /// encrypted challenge.
    /// </summary>
    private async Task Requested(Packet packet)
    {
        var requester = packet.Target;
        string key, secret;
        // Local-consent requests carry a signed announcement instead of a password.
        var consent = packet.Data.StartsWith(ConsentHandshake.Prefix, StringComparison.Ordinal);
        // The requested permissions become the ceiling that ApproveAsync applies later.
        var allowed = new PermissionSet(packet.CanControl, packet.CanFiles);
        try
        {
            bool idle;
            lock (sync) idle = state == "idle";
            // An unset CanHostSession yields null, so only an explicit false refuses.
            if (!idle || CanHostSession?.Invoke() == false) throw new InvalidOperationException("Computador ocupado ou indisponível.");
            if (consent)
            {
                if (packet.Permanent) throw new InvalidOperationException("Aceite local não é acesso permanente.");
                // A null result from Verify is treated as a failed check and the request is
                // refused.
                key = ConsentHandshake.Verify(packet.Data, requester, "", requester, Id) ?? throw new CryptographicException();
                secret = ConsentHandshake.Context;
            }
            else if (packet.Permanent)
            {
                // Without a grant from ResolvePermanent for this user and device, the request is
                // refused.
                var grant = ResolvePermanent?.Invoke(packet.UserId, requester) ?? throw new InvalidOperationException("Acesso permanente não autorizado.");
                secret = grant.Secret;
                // The grant's own permissions are what the automatic approval gives.
                allowed = new PermissionSet(allowed.Control && grant.Control, allowed.Files && grant.Files);
                key = packet.Data;
            }
            else
            {
                secret = TemporaryPassword;
                key = packet.Data;
            }
        }
        catch (Exception x) when (x is InvalidOperationException or CryptographicException)
        {
            // The refusal goes in clear because no session state or cipher exists yet.
            await Send(new Packet("end", "", packet.Session, x.Message, "", "", "", false, true, true, ""));
            return;
        }
        string own;
        try
        {
            // Idle is checked again under the lock, since another request may have claimed the
            // peer after the first check.
            lock (sync)
            {
                if (state != "idle") throw new InvalidOperationException("Computador ocupado.");
                IsHost = true;
                state = "challenging";
                session = packet.Session;
                remote = requester;
                password = secret;
                permanentPending = packet.Permanent;
                maximum = allowed;
                RemoteUserId = packet.UserId;
                RemoteUserEmail = packet.UserName;
                RemoteUserRole = packet.UserRole;
                RequiresLocalConsent = consent;
                ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                secrets.Add(ephemeral);
                own = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo());
                // A malformed key throws here after state was already set. That is why the catch
                // ends this session instead of only refusing it.
                cipher = SessionCipher.Create(ephemeral, key, password, session, remote, Id, true);
                secrets.Add(cipher);
            }
        }
        catch (Exception x) when (x is InvalidOperationException or CryptographicException or FormatException)
        {
            // A session already taken here is not this request's; only a taken one is ended.
            if (SessionId == packet.Session) await EndAsync("Chave de sessão inválida.");
            else await Send(new Packet("end", "", packet.Session, x.Message, "", "", "", false, true, true, ""));
            return;
        }
        // The challenge carries the host's public key and a frame the requester can open only with
        // matching keys.
        await SendSecure("challenge", new SessionData("challenge"), own);
    }

    /// <summary>
    /// Requester side. The empty-session check accepts only the first challenge of a request.
    /// </summary>
    private async Task Challenged(Packet packet)
    {
        try
        {
            lock (sync)
            {
                if (IsHost || state != "requesting" || session != "" || ephemeral is null) return;
                session = packet.Session;
                // The technician passes its own Id first, so both sides build the same salt.
                cipher = SessionCipher.Create(ephemeral, packet.Text, password, session, Id, remote, false);
                secrets.Add(cipher);
                // Decrypting the challenge checks the password, because a wrong password gives
                // different keys and authentication fails.
                if (cipher.Decrypt(packet.Data).Kind != "challenge") throw new CryptographicException();
            }
        }
        catch (Exception x) when (x is CryptographicException or FormatException or ArgumentException or InvalidDataException or JsonException)
        {
            const string reason = "Falha de autenticação: senha de acesso incorreta ou pedido recusado.";
            Status?.Invoke(reason);
            await EndAsync(reason);
            return;
        }
        // The proof shows the host that the requester derived the same keys.
        await SendSecure("proof", new SessionData("proof"));
    }

    private async Task Proved(Packet packet)
    {
        bool permanent;
        try
        {
            lock (sync)
            {
                // Session and state must both match, so proofs for other sessions are ignored.
                if (!IsHost || state != "challenging" || packet.Session != session || cipher is null) return;
                if (cipher.Decrypt(packet.Data).Kind != "proof") throw new CryptographicException();
                state = "consent";
                permanent = permanentPending;
            }
        }
        catch (Exception x) when (x is CryptographicException or FormatException or InvalidDataException or JsonException)
        {
            const string reason = "Falha de autenticação do solicitante.";
            Status?.Invoke(reason);
            await EndAsync(reason);
            return;
        }
        // A permanent grant was already authorized by the owner, so it starts without a prompt.
        if (permanent) await ApproveAsync(maximum);
        else ConsentRequested?.Invoke(remote);
    }

    private async Task Allowed(Packet packet)
    {
        try
        {
            lock (sync)
            {
                if (IsHost || state != "requesting" || packet.Session != session || cipher is null) return;
                var approved = cipher.Decrypt(packet.Data);
                if (approved.Kind != "approved") throw new InvalidDataException("Autorização inválida.");
                // The host's granted permissions arrive inside the authenticated frame and replace
                // the requester's defaults.
                Permissions = JsonSerializer.Deserialize<PermissionSet>(approved.Data, Protocol.Json) ?? throw new InvalidDataException("Autorização inválida.");
                state = "active";
            }
        }
        catch (Exception x) when (x is CryptographicException or FormatException or InvalidDataException or JsonException)
        {
            await EndAsync(x.Message);
            return;
        }
        Status?.Invoke(Permissions.Control ? "SESSÃO ATIVA — controlando o outro computador" : "SESSÃO ATIVA — somente visualização");
        Started?.Invoke();
    }

    private async Task Received(Packet packet)
    {
        try
        {
            SessionData data;
            lock (sync)
            {
                // The host may already receive while its own approval is still being sent.
                if (state is not ("active" or "allowing") || packet.Session != session || cipher is null) return;
                // Any decrypt or validation failure ends the whole session, not just this frame.
                data = cipher.Decrypt(packet.Data);
                ValidateData(data, false);
            }
            Data?.Invoke(data);
        }
        catch (Exception x)
        {
            await EndAsync(x.Message);
        }
    }

    private void Finished(Packet packet)
    {
        lock (sync)
        {
            // An end for a session already closed here is ignored, so a late end cannot reset a
            // newer request.
            if (state == "idle" || (packet.Session != "" && packet.Session == lastEndedSession)) return;
            // Before a challenge arrives the requester has no session, so any end resets it; after
            // that, only an end for the same session does.
            if (packet.Session != session && session != "") return;
        }
        Reset();
        Status?.Invoke(packet.Text != "" ? packet.Text : "Sessão encerrada.");
    }
}
