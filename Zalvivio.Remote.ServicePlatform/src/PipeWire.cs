/*
 * Frames IPC packets over a stream, each as a 4-byte big-endian length followed by the JSON body.
 * Every packet is numbered so each side can detect lost or reordered messages. A semaphore
 * serializes sends, so a prefix and its body are never interleaved with another send. Reads keep
 * their own counter, so the first packet read must carry sequence 1, the next 2, and so on.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using Zalvivio.Remote.Core;

namespace Zalvivio.Remote.ServicePlatform;

public sealed class PipeWire : IAsyncDisposable
{
    private readonly SemaphoreSlim sending = new(1);
    private Stream stream;
    private long sent;
    private long received;
    public PipeWire(Stream stream) { this.stream = stream; }
    public async Task Send(IpcPacket packet, CancellationToken ct)
    {
        await sending.WaitAsync(ct);
        try
        {
            // The number is taken inside the semaphore, so packets leave in the order their
            // numbers were assigned.
            var numbered = packet with { Sequence = ++sent };
            var bytes = Protocol.Bytes(numbered);
            if (bytes.Length > Protocol.MaxMessage) throw new InvalidDataException("IPC excedeu o limite.");
            byte[] prefix = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(prefix, bytes.Length);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // All three writes share one 20-second limit, which the caller's token can also cut
            // short.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await stream.WriteAsync(prefix, timeout.Token);
            await stream.WriteAsync(bytes, timeout.Token);
            await stream.FlushAsync(timeout.Token);
        }
        finally { sending.Release(); }
    }
    public async Task<IpcPacket> Read(CancellationToken ct)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, ct);
        var length = BinaryPrimitives.ReadInt32BigEndian(prefix);
        // Two bytes is the shortest JSON object, {}. Lengths above MaxMessage are rejected before
        // the buffer is allocated.
        if (length < 2 || length > Protocol.MaxMessage) throw new InvalidDataException("Tamanho IPC inválido.");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, ct);
        var packet = JsonSerializer.Deserialize<IpcPacket>(bytes, Protocol.Json) ?? throw new InvalidDataException();
        if (packet.Sequence != ++received) throw new InvalidDataException("Sequência IPC inválida.");
        return packet;
    }
    public async ValueTask DisposeAsync() => await stream.DisposeAsync();
}
