using System.IO.Pipes;
using System.Text.Json;
using Zalvivio.Remote.Core;
using Zalvivio.Remote.ServicePlatform;

namespace Zalvivio.Remote.Service;

public sealed partial class ServiceRuntime
{
    /// <summary>
    /// Sends an event: state to every connection, any other kind only to the registered agent. A
    /// string goes as it is, null as "", anything else as JSON. A failed write never throws out.
    /// </summary>
    async Task Notify(string kind, object? data = null)
    {
        // Events carry an empty Id because no reply is expected.
        var packet = new IpcPacket(kind, "", data switch { null => "", string text => text, _ => JsonSerializer.Serialize(data, Protocol.Json) });
        PipeWire[] targets;
        // Targets are copied under the lock and sent to outside it, since a send is awaited. Sends
        // use the service lifetime token, not a per-connection token.
        lock (gate) targets = kind == "state" ? [.. connections.Keys] : agent is { } registered ? [registered] : [];
        foreach (var wire in targets)
        {
            // A failed write to one connection does not stop delivery to the rest.
            try { await wire.Send(packet, lifetime); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Serves one pipe connection until it closes: commands with an Id are answered with an
    /// IpcReply, data from the visible agent goes into the session.
    /// </summary>
    async Task Client(NamedPipeServerStream pipe, CancellationToken ct)
    {
        var wire = new PipeWire(pipe);
        // Registered before the caller check, so even a rejected connection is removed again in
        // the finally block.
        connections[wire] = 0;
        try
        {
            // A failed lookup ends this connection through the outer catch.
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid)) throw new UnauthorizedAccessException();
            // Resolved once per connection and used only by the attach check.
            var image = ServiceIdentity.ImagePath(pid);
            while (!ct.IsCancellationRequested)
            {
                var packet = await wire.Read(ct);
                if (packet.Kind == "data")
                {
                    // Data from any wire other than the registered agent, or sent while no session
                    // is visible, is dropped without a reply.
                    if (ReferenceEquals(agent, wire) && visible && peer is { } current)
                        try { await current.SendDataAsync(Parse<SessionData>(packet.Data), packet.Session); }
                        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested) { }
                    continue;
                }
                // Only cancellation of this connection's token escapes the catch below. Any other
                // error becomes a failed reply carrying its message.
                IpcReply reply;
                try { reply = new IpcReply(true, JsonSerializer.Serialize(await Command(wire, image, packet), Protocol.Json)); }
                catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested) { reply = new IpcReply(false, "", error.Message); }
                // A command with an empty Id is still run, but it gets no reply.
                if (packet.Id != "") await wire.Send(new IpcPacket("reply", packet.Id, JsonSerializer.Serialize(reply, Protocol.Json)), ct);
            }
        }
        catch (Exception)
        {
            // A closed, broken or misbehaving pipe ends only this connection.
        }
        finally
        {
            // Removed first, so later broadcasts no longer pick up this wire.
            connections.TryRemove(wire, out _);
            bool wasAgent;
            lock (gate)
            {
                // Checked under the lock because an attach on another connection can replace the
                // agent at the same moment.
                wasAgent = ReferenceEquals(agent, wire);
                if (wasAgent) { agent = null; agentReady = false; }
            }
            await wire.DisposeAsync();
            // Sent after the lock is released, so other clients see that the agent is gone.
            if (wasAgent) await PushState();
        }
    }

    async Task<object> Command(PipeWire wire, string image, IpcPacket packet)
    {
        switch (packet.Kind)
        {
            case "status":
                return Snapshot();
            case "attach":
                // Only the installed agent may register, as ServiceSetupLauncher.OpenAgent starts it.
                if (!console && !image.Equals(Path.Combine(ServiceNames.InstallRoot, "Agent", "Zalvivio Remote.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("Somente o agente instalado pode se registrar no serviço.");
                // A new attach replaces any earlier agent wire.
                lock (gate) { agent = wire; heartbeat = DateTime.UtcNow; }
                Audit("agent_attached");
                await PushState();
                return Snapshot();
            case "heartbeat":
                // Parsed before the lock, so a bad payload throws without changing the agent
                // state.
                var available = Parse<bool>(packet.Data);
                lock (gate)
                {
                    if (!ReferenceEquals(agent, wire)) throw new InvalidOperationException("Agente não registrado.");
                    agentReady = available;
                    heartbeat = DateTime.UtcNow;
                }
                return Snapshot();
            case "visible":
                RequireAgent(wire);
                visible = true;
                return "";
            case "approve":
                RequireAgent(wire);
                // RequireAgent has just checked that peer is connected, so it is not null here.
                await peer!.ApproveAsync(Parse<PermissionSet>(packet.Data));
                return "";
            case "end":
                // Any connection may end a session. With no peer this does nothing.
                if (peer is { } ending) await ending.EndAsync("");
                return "";
            case "revoke":
                state.Revoke();
                Audit("permanent_revoked");
                await PushState();
                return Snapshot();
            case "login-claim":
                RequireAgent(wire);
                var login = Parse<ServiceLogin>(packet.Data);
                await peer!.CommandAsync<AccountInfo>("login", new Credentials(login.Email, login.Password));
                // The claim runs only after the login succeeds, because a failed login throws
                // first.
                await peer.CommandAsync<string>("claim", login.DeviceName, true);
                Audit("service_claimed");
                return Snapshot();
            case "grant-permanent":
                RequireAgent(wire);
                return await GrantPermanent(peer!, Parse<string>(packet.Data));
            case "configure":
                return await Configure(Parse<ServiceConfiguration>(packet.Data));
            default:
                throw new InvalidOperationException("Comando desconhecido.");
        }
    }

    /// <summary>As MainWindow.Permanent_Click does, after the owner's password is checked by signing in again.</summary>
    async Task<ServiceSnapshot> GrantPermanent(RemotePeer current, string password)
    {
        if (!current.Active || current.Account is null) throw new InvalidOperationException("Entre e vincule o serviço à conta do proprietário e inicie uma sessão assistida primeiro.");
        // Captured before the awaits, so the check further down can detect a session that ended or
        // was replaced during login or grant.
        var session = current.SessionId;
        // Signing in again checks the owner's password. A wrong password throws before anything is
        // granted.
        await current.CommandAsync<AccountInfo>("login", new Credentials(current.Account.Email, password));
        // Read once, so the server grant and the stored grant carry the same permissions.
        var permissions = current.Permissions;
        var userId = await current.CommandAsync<string>("grant", new GrantRequest(current.Id, current.RemoteUserEmail, current.RemoteDeviceId, permissions.Control, permissions.Files, true));
        // At this point the server grant has already been issued. Throwing here only skips storing
        // it locally and sending it to the other side.
        if (!current.Active || current.SessionId != session) throw new InvalidOperationException("A sessão foi encerrada antes de concluir o pareamento.");
        var grant = new PermanentAccess(current.Id, userId, current.RemoteDeviceId, Protocol.Password(), permissions.Control, permissions.Files, config.Server, current.RemoteUserEmail);
        state.Grant(grant);
        await current.SendDataAsync(new SessionData("permanent-grant", JsonSerializer.Serialize(grant, Protocol.Json)), session);
        Audit("permanent_enabled");
        await PushState();
        return Snapshot();
    }

    /// <summary>
    /// Saves a new server and pin, keeping the owner; a changed server revokes the grants. The relay
    /// connection is dropped and the network loop woken so it reconnects at once.
    /// </summary>
    async Task<ServiceSnapshot> Configure(ServiceConfiguration requested)
    {
        if (!Uri.TryCreate(requested.Server.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != "wss" || uri.AbsolutePath != "/remote")
            throw new InvalidOperationException("Use wss://seu-servidor:porta/remote.");
        // The owner SID is always taken from the current config and never from the request.
        var updated = new ServiceConfiguration(config.OwnerSid, uri.ToString(), requested.CertificatePin.Trim());
        // Written before config changes, so a failed write leaves the running configuration
        // unchanged.
        MachineState.Atomic(Path.Combine(root, "config.json"), JsonSerializer.SerializeToUtf8Bytes(updated, Protocol.Json));
        var changed = !updated.Server.Equals(config.Server, StringComparison.OrdinalIgnoreCase);
        config = updated;
        // Grants are tied to a server, so keeping them after a server change would leave them
        // pointing at the old one.
        if (changed) state.Revoke();
        Audit("service_configured");
        // The network loop reads config at the top of each pass, so dropping the link makes it
        // reconnect with the new values.
        peer?.AbortConnection();
        // The semaphore holds at most one release. If a wake is already pending, that one is
        // enough.
        try { wake.Release(); } catch (SemaphoreFullException) { }
        await PushState();
        return Snapshot();
    }

    /// <summary>
    /// A JSON null for a reference type becomes InvalidDataException instead of a null result.
    /// </summary>
    static T Parse<T>(string data) => JsonSerializer.Deserialize<T>(data, Protocol.Json) ?? throw new InvalidDataException("Pedido IPC inválido.");
}
