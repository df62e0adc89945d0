using System.Collections.Concurrent;
using System.Security.Cryptography;
using Zalvivio.Remote.Core;
using static Zalvivio.Remote.Tests.RelayFixture;

namespace Zalvivio.Remote.Tests;

/// <summary>
/// One relay is shared by every test in the class. Each test uses fresh peers and e-mails so their
/// accounts and sessions never collide.
/// </summary>
public class RelayEndToEndTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    /// <summary>
    /// Unique on every call, so "register" never meets an existing account.
    /// </summary>
    private static string Email() => Guid.NewGuid().ToString("N") + "@teste.invalid";

    private async Task<RemotePeer> SignedIn(string? email = null)
    {
        var peer = await relay.Peer();
        await peer.CommandAsync<AccountInfo>("register", new Credentials(email ?? Email(), "senha-muito-forte-1"));
        return peer;
    }

    /// <summary>Host and technician with an assisted session approved with the given permissions.</summary>
    private async Task<(RemotePeer Host, RemotePeer Technician)> Session(PermissionSet permissions)
    {
        var host = await relay.Peer();
        var technician = await SignedIn();
        // Approval is started without awaiting it. The wait below covers its completion on both
        // peers.
        host.ConsentRequested += id => _ = host.ApproveAsync(permissions);
        await technician.RequestAsync(host.Id, host.TemporaryPassword);
        // Both peers become active asynchronously, so this polls instead of checking once.
        await Until(() => host.Active && technician.Active);
        return (host, technician);
    }

    [Fact]
    public async Task ConnectGivesTheKeysDeviceIdAndRefusesAWrongPin()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await using var peer = new RemotePeer(key, "teste", relay.Pin);
        await peer.ConnectAsync(relay.Uri);
        // The peer id is derived from the identity public key and is 12 characters long.
        Assert.Equal(Protocol.DeviceId(key.ExportSubjectPublicKeyInfo()), peer.Id);
        Assert.Equal(12, peer.Id.Length);
        // A pin that does not match the relay certificate refuses the connection. The exact
        // exception type is not fixed.
        await Assert.ThrowsAnyAsync<Exception>(() => relay.Peer(new string('0', 64)));
    }

    [Fact]
    public async Task AssistedAccessRelaysFramesAndInputAndRefusesFilesWithoutPermission()
    {
        var consent = "";
        var host = await relay.Peer();
        var technician = await SignedIn();
        // The consent id is the technician's id. The host grants the first permission but not the
        // second.
        host.ConsentRequested += id => { consent = id; _ = host.ApproveAsync(new PermissionSet(true, false)); };
        var atHost = new ConcurrentQueue<SessionData>();
        var atTechnician = new ConcurrentQueue<SessionData>();
        host.Data += atHost.Enqueue;
        technician.Data += atTechnician.Enqueue;
        await technician.RequestAsync(host.Id, host.TemporaryPassword);
        await Until(() => host.Active && technician.Active);
        Assert.Equal(technician.Id, consent);
        Assert.Equal(new PermissionSet(true, false), technician.Permissions);
        await host.SendDataAsync(new SessionData("frame", "png", 1, 7));
        await technician.SendDataAsync(new SessionData("move", "", 100, 200));
        await Until(() => atHost.Any(d => d is { Kind: "move", X: 100, Y: 200 }) && atTechnician.Any(d => d is { Kind: "frame", Data: "png" }));
        // Without the second permission, a file offer is refused before it is sent.
        await Assert.ThrowsAsync<InvalidDataException>(() => technician.SendDataAsync(new SessionData("file-offer", "{}")));
        // The host may not send key input.
        await Assert.ThrowsAsync<InvalidDataException>(() => host.SendDataAsync(new SessionData("key", "", Code: 65)));
    }

    [Fact]
    public async Task WrongPasswordFailsAuthenticationWithoutConsent()
    {
        var host = await relay.Peer();
        var technician = await SignedIn();
        var asked = false;
        host.ConsentRequested += _ => asked = true;
        var statuses = new ConcurrentQueue<string>();
        technician.Status += statuses.Enqueue;
        // An authentication failure ends the request before the host is ever asked for consent.
        await technician.RequestAsync(host.Id, "ERRADA2345ABCD");
        await Until(() => statuses.Any(s => s.StartsWith("Falha de autenticação", StringComparison.Ordinal)));
        await Until(() => Idle(host) && Idle(technician));
        Assert.False(asked);
    }

    [Fact]
    public async Task LocalConsentStartsAfterTheHostApproves()
    {
        var host = await relay.Peer();
        var technician = await SignedIn();
        var local = false;
        // RequiresLocalConsent is read while the prompt is open. This path sends no password.
        host.ConsentRequested += id => { local = host.RequiresLocalConsent; _ = host.ApproveAsync(); };
        await technician.RequestConsentAsync(host.Id);
        await Until(() => host.Active && technician.Active);
        Assert.True(local);
    }

    [Fact]
    public async Task PermanentAccessStartsWithoutPromptAndRefusesAWrongSecret()
    {
        var host = await SignedIn();
        await host.CommandAsync<string>("claim", "Servidor", true);
        var email = Email();
        var technician = await SignedIn(email);
        var statuses = new ConcurrentQueue<string>();
        technician.Status += statuses.Enqueue;
        // Before any grant exists, a permanent request is refused for this account.
        await technician.RequestAsync(host.Id, Protocol.Password(), permanent: true);
        await Until(() => statuses.Contains("Acesso permanente não autorizado para esta conta."));
        // The grant returns the account id of the e-mail's user.
        var userId = await host.CommandAsync<string>("grant", new GrantRequest(host.Id, email, technician.Id, true, false, true));
        Assert.Equal(technician.Account!.Id, userId);
        var secret = Protocol.Password();
        // The host resolves only this user and device to the secret. Any other pair gets null.
        host.ResolvePermanent = (user, device) => user == userId && device == technician.Id ? new PermanentAccess(host.Id, user, device, secret) : null;
        var asked = false;
        host.ConsentRequested += _ => asked = true;
        // A random password instead of the secret fails authentication.
        await technician.RequestAsync(host.Id, Protocol.Password(), permanent: true);
        await Until(() => statuses.Any(s => s.StartsWith("Falha de autenticação", StringComparison.Ordinal)));
        // Waits until both sides are cleared before the next request.
        await Until(() => Idle(technician) && host.SessionId == "");
        await technician.RequestAsync(host.Id, secret, permanent: true);
        await Until(() => host.Active && technician.Active);
        // Permanent access skips the prompt, and its permissions match the grant's first two
        // flags.
        Assert.False(asked);
        Assert.Equal(new PermissionSet(true, false), technician.Permissions);
    }

    [Fact]
    public async Task EitherSideEndsBothAndOnlyARandomPasswordChanges()
    {
        var (host, technician) = await Session(new PermissionSet());
        var random = host.TemporaryPassword;
        await technician.EndAsync();
        await Until(() => !host.Active && host.SessionId == "" && !technician.Active && technician.SessionId == "");
        // Ending the session replaces a random password.
        Assert.NotEqual(random, host.TemporaryPassword);

        host.SetAccessPassword("ESCOLHIDA2345");
        var second = await SignedIn();
        await second.RequestAsync(host.Id, "ESCOLHIDA2345");
        await Until(() => host.Active && second.Active);
        await host.EndAsync("fim");
        await Until(() => !host.Active && host.SessionId == "" && !second.Active && second.SessionId == "");
        // A password chosen with SetAccessPassword survives the end of a session.
        Assert.Equal("ESCOLHIDA2345", host.TemporaryPassword);
    }

    [Fact]
    public async Task FileTransferDeliversVerifiedBytesAndFailsWhenRejected()
    {
        var (host, technician) = await Session(new PermissionSet(true, true));
        using var sender = new FileTransfer(technician);
        using var receiver = new FileTransfer(host);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var source = Path.Combine(folder, "origem.bin");
        var target = Path.Combine(folder, "destino.bin");
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        await File.WriteAllBytesAsync(source, bytes);
        var accept = true;
        // The flag is read when each offer arrives. Switching it below makes the second offer be
        // rejected, and SendFileAsync then throws.
        receiver.Offered += offer => _ = accept ? receiver.AcceptAsync(offer.Id, target) : receiver.RejectAsync(offer.Id);
        await sender.SendFileAsync(source);
        Assert.Equal(SHA256.HashData(bytes), SHA256.HashData(await File.ReadAllBytesAsync(target)));
        accept = false;
        await Assert.ThrowsAsync<InvalidOperationException>(() => sender.SendFileAsync(source));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task AccountCommandsFollowTheRelayRules()
    {
        var ownerEmail = Email();
        var owner = await SignedIn(ownerEmail);
        // Registering an e-mail that is already taken is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => owner.CommandAsync<AccountInfo>("register", new Credentials(ownerEmail, "senha-muito-forte-1")));
        await owner.CommandAsync<string>("claim", "Escritório", true);
        var devices = await owner.CommandAsync<List<DeviceInfo>>("devices");
        Assert.Contains(devices, d => d.Id == owner.Id && d.Owned && d.Online && d.Name == "Escritório");

        var memberEmail = Email();
        var code = await owner.CommandAsync<string>("invite", new InvitationRequest(memberEmail));
        var member = await relay.Peer();
        // The invitation code places the new account in the owner's tenant.
        var memberAccount = await member.CommandAsync<AccountInfo>("register", new Credentials(memberEmail, "senha-muito-forte-2", "Membro", code));
        Assert.Equal(owner.Account!.Tenant, memberAccount.Tenant);
        await member.CommandAsync<string>("favorite", new FavoriteRequest(owner.Id, "Matriz", true));
        Assert.Contains(await member.CommandAsync<List<DeviceInfo>>("devices"), d => d.Id == owner.Id && d.Favorite && d.Alias == "Matriz" && !d.Owned);
        await member.CommandAsync<string>("favorite", new FavoriteRequest(owner.Id, "", false));
        // The member sees the device only while it is a favorite.
        Assert.Empty(await member.CommandAsync<List<DeviceInfo>>("devices"));
        // Grants for a device the member does not own are refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => member.CommandAsync<List<GrantInfo>>("grants", owner.Id, true));

        await owner.CommandAsync<string>("grant", new GrantRequest(owner.Id, memberEmail, member.Id, true, true, false));
        Assert.Equal([new GrantInfo(memberAccount.Email, member.Id, true, true, false)], await owner.CommandAsync<List<GrantInfo>>("grants", owner.Id, true));
        await owner.CommandAsync<string>("revoke", new GrantRequest(owner.Id, memberEmail, member.Id));
        Assert.Empty(await owner.CommandAsync<List<GrantInfo>>("grants", owner.Id, true));

        owner.ConsentRequested += id => _ = owner.ApproveAsync();
        await member.RequestAsync(owner.Id, owner.TemporaryPassword);
        await Until(() => owner.Active && member.Active);
        // While running, the history entry reads "authorized". After revoke-session it becomes
        // "completed".
        var running = Assert.Single(await member.CommandAsync<List<HistoryInfo>>("history"));
        Assert.Equal("authorized", running.Result);
        await owner.CommandAsync<string>("revoke-session", running.Id);
        await Until(() => !owner.Active && !member.Active);
        var finished = Assert.Single(await owner.CommandAsync<List<HistoryInfo>>("history"));
        Assert.Equal(("completed", "assisted", memberAccount.Email), (finished.Result, finished.Mode, finished.UserEmail));

        await owner.CommandAsync<string>("revoke-device", owner.Id, true);
        Assert.True((await owner.CommandAsync<List<DeviceInfo>>("devices")).Single().Revoked);
        var statuses = new ConcurrentQueue<string>();
        member.Status += statuses.Enqueue;
        await member.RequestAsync(owner.Id, owner.TemporaryPassword);
        // A revoked device refuses new requests with this status.
        await Until(() => statuses.Contains("Este computador foi revogado."));
        await owner.CommandAsync<string>("restore-device", owner.Id, true);
        Assert.False((await owner.CommandAsync<List<DeviceInfo>>("devices")).Single().Revoked);

        await owner.CommandAsync<string>("member", new MemberRequest(memberEmail, false));
        // Disabling the member blocks commands on the existing connection as well as new logins.
        await Assert.ThrowsAsync<InvalidOperationException>(() => member.CommandAsync<List<DeviceInfo>>("devices"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => member.CommandAsync<AccountInfo>("login", new Credentials(memberEmail, "senha-muito-forte-2")));
        await owner.CommandAsync<string>("member", new MemberRequest(memberEmail, true));
        await member.CommandAsync<AccountInfo>("login", new Credentials(memberEmail, "senha-muito-forte-2"));

        await Assert.ThrowsAsync<InvalidOperationException>(() => member.CommandAsync<string>("password", new PasswordChange("errada-errada-1", "nova-senha-forte-3")));
        await member.CommandAsync<string>("password", new PasswordChange("senha-muito-forte-2", "nova-senha-forte-3"));
        await member.CommandAsync<string>("logout");
        Assert.Null(member.Account);
        // After the change, the old password no longer signs in.
        await Assert.ThrowsAsync<InvalidOperationException>(() => member.CommandAsync<AccountInfo>("login", new Credentials(memberEmail, "senha-muito-forte-2")));
        await member.CommandAsync<AccountInfo>("login", new Credentials(memberEmail, "nova-senha-forte-3"));
    }
}
