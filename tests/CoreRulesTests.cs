using System.Buffers.Binary;
using System.Security.Cryptography;
using Zalvivio.Remote.Core;
using Zalvivio.Remote.ServicePlatform;

namespace Zalvivio.Remote.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// Refused cases: 11 characters, 65 characters, an embedded space, letters only and digits
    /// only.
    /// </summary>
    [Theory]
    [InlineData("ABCDEFGH234")]
    [InlineData("ABCDEFGH2345ABCDEFGH2345ABCDEFGH2345ABCDEFGH2345ABCDEFGH2345ABCDE")]
    [InlineData("ABCDEF GH2345")]
    [InlineData("ABCDEFGHJKLMN")]
    [InlineData("234567892345")]
    public void AccessPasswordRefusesBadValues(string value) =>
        Assert.Throws<InvalidOperationException>(() => AccessPassword.Validate(value));

    [Fact]
    public void GeneratedAccessPasswordsPassValidation()
    {
        // Generation is random, so many draws are checked rather than one.
        for (var i = 0; i < 200; i++) AccessPassword.Validate(AccessPassword.Generate());
    }

    [Fact]
    public void ConsentProofIsBoundToHostDeviceAndBytes()
    {
        using var identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var key = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo());
        var device = Protocol.DeviceId(identity.ExportSubjectPublicKeyInfo());
        // The proof binds the ephemeral key to the host and device arguments. Verify gives the key
        // back only when the same values are passed.
        var proof = ConsentHandshake.Sign(identity, key, "", device, "222222222222");
        Assert.Equal(key, ConsentHandshake.Verify(proof, device, "", device, "222222222222"));
        Assert.Throws<CryptographicException>(() => ConsentHandshake.Verify(proof, device, "", device, "333333333333"));
        Assert.Throws<CryptographicException>(() => ConsentHandshake.Verify(proof, "111111111111", "", device, "222222222222"));
        var bytes = Convert.FromBase64String(proof[ConsentHandshake.Prefix.Length..]);
        // Finds the first quote within the last 10 bytes of the signed payload and steps two bytes
        // back. Swapping A and B guarantees that the byte really changes.
        var index = Array.IndexOf(bytes, (byte)'"', bytes.Length - 10) - 2;
        bytes[index] = (byte)(bytes[index] == (byte)'A' ? 'B' : 'A');
        Assert.Throws<CryptographicException>(() => ConsentHandshake.Verify(ConsentHandshake.Prefix + Convert.ToBase64String(bytes), device, "", device, "222222222222"));
    }

    /// <summary>
    /// Both sides derive from the same key pair, session and devices. Only the technician's
    /// password varies, and the host always uses the first one.
    /// </summary>
    private static (SessionCipher Host, SessionCipher Technician) Ciphers(string technicianPassword)
    {
        using var host = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var technician = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return (SessionCipher.Create(host, Convert.ToBase64String(technician.ExportSubjectPublicKeyInfo()), "SENHA2345ABCD", "s1", "111111111111", "222222222222", true),
            SessionCipher.Create(technician, Convert.ToBase64String(host.ExportSubjectPublicKeyInfo()), technicianPassword, "s1", "111111111111", "222222222222", false));
    }

    [Fact]
    public void SessionCipherRoundTripsAndRefusesReplayOrderAndPassword()
    {
        var (host, technician) = Ciphers("SENHA2345ABCD");
        var first = host.Encrypt(new SessionData("frame", "a"));
        var second = host.Encrypt(new SessionData("frame", "b"));
        // The second message is refused while the first is still expected.
        Assert.Throws<CryptographicException>(() => technician.Decrypt(second));
        Assert.Equal(new SessionData("frame", "a"), technician.Decrypt(first));
        // Replaying the first message is refused.
        Assert.Throws<CryptographicException>(() => technician.Decrypt(first));
        // The refusals above did not advance the expected order, so the second message still
        // decrypts.
        Assert.Equal("b", technician.Decrypt(second).Data);
        Assert.Equal("move", host.Decrypt(technician.Encrypt(new SessionData("move"))).Kind);
        var (otherHost, wrong) = Ciphers("OUTRA2345ABCD");
        // ThrowsAny also accepts types derived from CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => wrong.Decrypt(otherHost.Encrypt(new SessionData("challenge"))));
    }

    [Fact]
    public void MonitorCoordinatesMapOntoTheVirtualScreen()
    {
        var right = new MonitorInfo(1, "B", 1920, 0, 1920, 1080, false);
        // 32776 is about half of 65535, the left edge of the right-hand monitor in a 3840-wide
        // virtual screen.
        Assert.Equal((32776, 0), MonitorGeometry.ToVirtual(0, 0, right, 0, 0, 3840, 1080));
        // Values beyond the range are clamped, so 70000 gives 65535.
        Assert.Equal((65535, 65535), MonitorGeometry.ToVirtual(65535, 70000, right, 0, 0, 3840, 1080));
        // A zero-width monitor is refused instead of being divided by.
        Assert.Throws<InvalidDataException>(() => MonitorGeometry.ToVirtual(0, 0, right with { Width = 0 }, 0, 0, 3840, 1080));
    }

    /// <summary>
    /// Writes a 4-byte big-endian length and then the body. The length may deliberately disagree
    /// with the body.
    /// </summary>
    private static MemoryStream Frame(int length, byte[] body)
    {
        var stream = new MemoryStream();
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(prefix, length);
        stream.Write(prefix);
        stream.Write(body);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task PipeWireRefusesSkippedSequenceAndBadLength()
    {
        var body = Protocol.Bytes(new IpcPacket("status", Sequence: 2));
        // The first packet on a fresh wire carries Sequence 2, which skips 1.
        await Assert.ThrowsAsync<InvalidDataException>(() => new PipeWire(Frame(body.Length, body)).Read(default));
        // A declared length of 5 MiB is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => new PipeWire(Frame(5 * 1024 * 1024, body)).Read(default));
        await Assert.ThrowsAsync<InvalidDataException>(() => new PipeWire(Frame(1, body)).Read(default));
        var good = Protocol.Bytes(new IpcPacket("status", "x", Sequence: 1));
        Assert.Equal("x", (await new PipeWire(Frame(good.Length, good)).Read(default)).Id);
    }

    [Fact]
    public void HistoryShowsDurationAndResult()
    {
        var done = new HistoryInfo("1", "d", "e", "permanent", "2026-01-01T10:00:00Z", "2026-01-01T11:02:03Z", "completed");
        Assert.Equal("01:02:03", done.Duration);
        Assert.Equal("Concluído", done.DisplayResult);
        // An empty end time reads as still running.
        Assert.Equal("Em andamento", (done with { Ended = "" }).Duration);
        Assert.Equal("Não autorizado", (done with { Result = "not_authorized" }).DisplayResult);
        // An unknown result is shown unchanged.
        Assert.Equal("outro", (done with { Result = "outro" }).DisplayResult);
    }
}
