using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Zalvivio.Remote.Core;

namespace Zalvivio.Remote.Tests;

public class FileTransferTests
{
    /// <summary>A session channel that records what is sent and hands in what is received.</summary>
    private sealed class Channel : ISessionChannel
    {
        public readonly ConcurrentQueue<SessionData> Sent = new();
        public bool Active => true;
        public string SessionId => "s1";
        public PermissionSet Permissions => new(true, true);
        public event Action<SessionData>? Data;
        public event Action? Ended { add { } remove { } }
        public Task SendDataAsync(SessionData data, string? expectedSession = null) { Sent.Enqueue(data); return Task.CompletedTask; }
        /// <summary>
        /// Raises Data synchronously, so the assertions can run as soon as this returns.
        /// </summary>
        public void Receive(string kind, string data, int sequence = 0) => Data?.Invoke(new SessionData(kind, data, Sequence: sequence));
    }

    private static string Offer(string id, string name, long size, string sha) => JsonSerializer.Serialize(new FileOffer(id, name, size, sha), Protocol.Json);

    [Fact]
    public void OnlyValidOffersAreTakenOneAtATime()
    {
        var channel = new Channel();
        using var transfer = new FileTransfer(channel);
        var offered = new List<string>();
        transfer.Offered += offer => offered.Add(offer.Id);
        // 64 characters is the length of a SHA-256 hex string. "12" below is too short.
        var sha = new string('A', 64);
        channel.Receive("file-offer", Offer("a", "../x.txt", 1, sha));
        channel.Receive("file-offer", Offer("b", "x.txt", FileTransfer.MaxSize + 1, sha));
        channel.Receive("file-offer", Offer("c", "x.txt", 1, "12"));
        // Text that is not JSON is dropped without a file-cancel, since it carries no id.
        channel.Receive("file-offer", "{não é json");
        channel.Receive("file-offer", Offer("d", "x.txt", 1, sha));
        // Refused because "d" is still pending.
        channel.Receive("file-offer", Offer("e", "y.txt", 1, sha));
        Assert.Equal(["d"], offered);
        Assert.Equal(["a", "b", "c", "e"], channel.Sent.Where(d => d.Kind == "file-cancel").Select(d => d.Data));
    }

    [Fact]
    public async Task OutOfOrderChunksAndAWrongHashNeverReachTheDestination()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var target = Path.Combine(folder, "destino.bin");
        var bytes = RandomNumberGenerator.GetBytes(100);
        var channel = new Channel();
        using var transfer = new FileTransfer(channel);

        channel.Receive("file-offer", Offer("a", "x.bin", 100, Convert.ToHexString(SHA256.HashData(bytes))));
        await transfer.AcceptAsync("a", target);
        // The first chunk carries sequence 1, which is out of order. The transfer is cancelled and
        // nothing is written.
        channel.Receive("file-chunk", "a:" + Convert.ToBase64String(bytes), 1);
        Assert.Contains(channel.Sent, d => d is { Kind: "file-cancel", Data: "a" });
        Assert.Empty(Directory.GetFiles(folder));

        // The destination can be reused because the cancelled transfer left no file behind.
        channel.Receive("file-offer", Offer("b", "x.bin", 100, new string('0', 64)));
        await transfer.AcceptAsync("b", target);
        channel.Receive("file-chunk", "b:" + Convert.ToBase64String(bytes));
        // The bytes do not match the offered hash. Completion cancels the transfer instead of
        // delivering, and no file remains.
        channel.Receive("file-complete", "b");
        Assert.Contains(channel.Sent, d => d is { Kind: "file-cancel", Data: "b" });
        Assert.DoesNotContain(channel.Sent, d => d.Kind == "file-delivered");
        Assert.Empty(Directory.GetFiles(folder));
        Directory.Delete(folder, true);
    }
}
