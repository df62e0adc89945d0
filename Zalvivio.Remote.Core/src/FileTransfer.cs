/*
 * Sends and receives files over a session channel, with one outgoing transfer at a time and
 * explicit acceptance by the receiver. SendFileAsync hashes the file, sends an offer and waits for
 * acceptance. It then streams numbered 64 KiB chunks, sends completion and waits for delivery
 * confirmation. On the receiving side, AcceptAsync reserves a temporary file and an incremental
 * hash, while RejectAsync and Expire discard the pending offer. All of this shared state is
 * guarded by gate. Session end and Dispose both run Cancel, which discards incoming state and
 * completes pending waits with false.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Zalvivio.Remote.Core;

/// <summary>Metadados de um arquivo oferecido para entrega manual.</summary>
public sealed record FileOffer(string Id, string Name, long Size, string Sha256);

/// <summary>Progresso não sensível emitido durante entrega ou recepção de arquivo.</summary>
public sealed record FileTransferProgress(string Name, long Completed, long Total, bool Incoming);

public sealed partial class FileTransfer : IDisposable
{
    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 bytes.
    /// </summary>
    public const long MaxSize = 256L * 1024 * 1024;
    public event Action<FileOffer>? Offered;
    public event Action<string>? Status;
    public event Action<FileTransferProgress>? Progress;
    private readonly ISessionChannel peer;
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Created for each send with RunContinuationsAsynchronously, so completing it while holding
    /// gate does not run the sender's continuation inline.
    /// </summary>
    private TaskCompletionSource<bool>? acceptance;
    private TaskCompletionSource<bool>? delivery;
    private string outgoing = "";
    private FileOffer? incoming;
    private FileStream? stream;
    private IncrementalHash? hash;
    private string temporary = "";
    private string destination = "";
    /// <summary>
    /// Session captured for the pending incoming offer; AcceptAsync replies on it.
    /// </summary>
    private string incomingSession = "";
    private long received;
    private int sequence;

    public FileTransfer(ISessionChannel peer)
    {
        this.peer = peer;
        peer.Data += Handle;
        peer.Ended += Cancel;
    }
    /// <summary>
    /// Rejects empty names, names over 180 characters, "." and "..", control characters, the
    /// characters &lt;&gt;:"/\|?*, and trailing dots or spaces; for example "a.txt" passes but "a."
    /// and "a/b" fail.
    /// </summary>
    public static bool ValidName(string name) => name.Length is > 0 and <= 180 && name is not "." and not ".." && !name.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c)) && !name.EndsWith('.') && !name.EndsWith(' ');

    public async Task SendFileAsync(string path, CancellationToken cancellationToken = default)
    {
        // The linked token lets either Dispose or the caller stop hashing, reading and waiting.
        using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellationToken);
        if (!peer.Active || !peer.Permissions.Files) throw new InvalidOperationException("A sessão não autoriza arquivos.");
        // Messages are sent to this captured session, and a later change of SessionId aborts the
        // send.
        var session = peer.SessionId;
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        if (!ValidName(Path.GetFileName(path)) || source.Length > MaxSize) throw new InvalidOperationException("Arquivo inválido ou maior que 256 MiB.");
        var checksum = Convert.ToHexString(await SHA256.HashDataAsync(source, watchdog.Token));
        // Rewinding is needed because hashing read the stream to its end; without it the chunk
        // loop would send nothing.
        source.Position = 0;
        if (!peer.Active || peer.SessionId != session) throw new OperationCanceledException("A sessão foi encerrada durante a preparação do arquivo.");
        FileOffer offer;
        lock (gate)
        {
            // A second concurrent send is refused while outgoing holds an id.
            if (outgoing != "") throw new InvalidOperationException("Já existe um envio em andamento.");
            outgoing = Guid.NewGuid().ToString("N"); offer = new FileOffer(outgoing, Path.GetFileName(path), source.Length, checksum);
            acceptance = new(TaskCreationOptions.RunContinuationsAsynchronously); delivery = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        try
        {
            await peer.SendDataAsync(new SessionData("file-offer", JsonSerializer.Serialize(offer, Protocol.Json)), session);
            Status?.Invoke("Aguardando autorização para enviar o arquivo…"); Progress?.Invoke(new(offer.Name, 0, offer.Size, false));
            // A false result, for example from Cancel, means refusal; no answer within two minutes
            // makes WaitAsync throw TimeoutException.
            if (!await acceptance.Task.WaitAsync(TimeSpan.FromMinutes(2), watchdog.Token)) throw new InvalidOperationException("Transferência recusada.");
            var buffer = new byte[65536]; int count; int chunk = 0; long sent = 0;
            while ((count = await source.ReadAsync(buffer, watchdog.Token)) > 0)
            {
                if (!peer.Active || peer.SessionId != session) throw new OperationCanceledException("A sessão da transferência foi encerrada.");
                // Each payload is "id:base64"; a full 65,536-byte buffer becomes 87,384 Base64
                // characters, and sequence numbers start at 0.
                await peer.SendDataAsync(new SessionData("file-chunk", $"{offer.Id}:{Convert.ToBase64String(buffer, 0, count)}", Sequence: chunk++), session);
                sent += count; Progress?.Invoke(new(offer.Name, sent, offer.Size, false));
            }
            await peer.SendDataAsync(new SessionData("file-complete", offer.Id), session);
            if (!await delivery.Task.WaitAsync(TimeSpan.FromMinutes(2), watchdog.Token)) throw new InvalidOperationException("Arquivo não confirmado pelo destino.");
            Status?.Invoke("Arquivo entregue e verificado por SHA-256.");
        }
        catch (Exception)
        {
            // The peer is told to cancel on any failure; errors from this notice are swallowed so
            // the original exception is rethrown.
            try { await peer.SendDataAsync(new SessionData("file-cancel", offer.Id), session); } catch { }
            throw;
        }
        finally { lock (gate) { outgoing = ""; acceptance = delivery = null; } }
    }

    public async Task AcceptAsync(string id, string path)
    {
        string session;
        lock (gate)
        {
            // Accepting requires the same pending offer and no open stream, so an offer can be
            // accepted only once.
            if (incoming?.Id != id || stream != null) throw new InvalidOperationException("Oferta expirada.");
            destination = Path.GetFullPath(path);
            if (File.Exists(destination)) throw new InvalidOperationException("Escolha um nome de arquivo que ainda não exista.");
            // For example, destination C:\d\a.txt with id abc gives C:\d\a.txt.abc.zalvivio-part.
            temporary = destination + "." + id + ".zalvivio-part";
            // CreateNew reserva o temporário atomicamente: um caminho já existente
            // não é truncado nem seguido por link simbólico por outro processo.
            stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            received = 0;
            // Reset to 0, matching the sender's chunk counter, which starts at 0.
            sequence = 0;
            session = incomingSession;
        }
        // Sent outside the lock, to the session captured with the offer.
        await peer.SendDataAsync(new SessionData("file-accept", id), session);
        Status?.Invoke("Recebendo arquivo autorizado…");
    }
    public async Task RejectAsync(string id)
    {
        lock (gate) if (incoming?.Id == id) ClearIncoming();
        // A cancel is sent even when no matching offer was pending.
        await peer.SendDataAsync(new SessionData("file-cancel", id));
    }
    private async Task SendNotice(string kind, string id)
    {
        var session = peer.SessionId;
        // Uses whatever session is current; send failures are ignored.
        try { await peer.SendDataAsync(new SessionData(kind, id), session); } catch { }
    }
    private async Task Expire(string id)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(2), lifetime.Token);
            // Only a still-unaccepted offer with the same id expires; once a stream is open, this
            // timer leaves it alone.
            lock (gate) { if (incoming?.Id != id || stream != null) return; ClearIncoming(); }
            await SendNotice("file-cancel", id);
        }
        catch (OperationCanceledException) { }
    }
    private void ClearIncoming()
    {
        stream?.Dispose(); stream = null; hash?.Dispose(); hash = null; incoming = null;
        // The partial file is removed; an IOException from the delete is ignored.
        if (temporary != "") { try { File.Delete(temporary); } catch (IOException) { } temporary = ""; }
    }
    private void Cancel()
    {
        lock (gate)
        {
            ClearIncoming();
            // TrySetResult does nothing if the wait has already completed, and a false result
            // makes the sender report refusal or non-confirmation.
            acceptance?.TrySetResult(false); delivery?.TrySetResult(false);
        }
    }

    public void Dispose()
    {
        peer.Data -= Handle; peer.Ended -= Cancel;
        // lifetime is cancelled first, so pending Expire delays and sends stop before state is
        // cleared.
        lifetime.Cancel(); Cancel(); lifetime.Dispose();
    }
}
