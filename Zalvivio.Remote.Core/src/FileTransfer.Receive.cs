using System.Text.Json;

namespace Zalvivio.Remote.Core;

public sealed partial class FileTransfer
{
    /// <summary>
    /// Runs on the channel's Data event. File messages are matched by id against the single
    /// outgoing or incoming transfer.
    /// </summary>
    private void Handle(SessionData data)
    {
        try
        {
            switch (data.Kind)
            {
                case "file-offer": Offer(JsonSerializer.Deserialize<FileOffer>(data.Data, Protocol.Json)); break;
                // An empty outgoing id means no send is waiting, so an accept carrying empty data
                // cannot complete anything.
                case "file-accept": lock (gate) if (outgoing != "" && data.Data == outgoing) acceptance?.TrySetResult(true); break;
                case "file-delivered": lock (gate) if (outgoing != "" && data.Data == outgoing) delivery?.TrySetResult(true); break;
                case "file-cancel": Cancelled(data.Data); break;
                case "file-chunk": Chunk(data); break;
                case "file-complete": Complete(data.Data); break;
            }
        }
        catch (Exception)
        {
            // A bad message never throws into the session's receive loop.
        }
    }

    private void Offer(FileOffer? offer)
    {
        if (offer is null) return;
        lock (gate)
        {
            // Only one incoming offer is held at a time. Name, size up to MaxSize and a
            // 64-hex-digit SHA-256 are all checked before anything is stored.
            if (incoming is not null || !ValidName(offer.Name) || offer.Size is < 0 or > MaxSize ||
                offer.Sha256.Length != 64 || !offer.Sha256.All(char.IsAsciiHexDigit))
            {
                _ = SendNotice("file-cancel", offer.Id);
                return;
            }
            incoming = offer;
            // The session is remembered so AcceptAsync answers on the session the offer arrived
            // in.
            incomingSession = peer.SessionId;
        }
        // Starts the two-minute timer that drops the offer if it is never accepted.
        _ = Expire(offer.Id);
        Offered?.Invoke(offer);
    }

    private void Cancelled(string id)
    {
        lock (gate)
        {
            // A cancel for our own send completes both waits in SendFileAsync with false.
            if (outgoing != "" && id == outgoing) { acceptance?.TrySetResult(false); delivery?.TrySetResult(false); return; }
            if (incoming?.Id != id) return;
            ClearIncoming();
        }
        Status?.Invoke("Transferência cancelada pelo outro computador.");
    }

    private void Chunk(SessionData data)
    {
        var separator = data.Data.IndexOf(':');
        var id = separator < 0 ? data.Data : data.Data[..separator];
        FileTransferProgress progress;
        lock (gate)
        {
            if (incoming is null || incoming.Id != id || stream is null || hash is null) return;
            try
            {
                var bytes = Convert.FromBase64String(data.Data[(separator + 1)..]);
                // Chunks must arrive in sequence from 0 and may not exceed the offered size. Any
                // violation, including bad Base64, drops the partial file and tells the sender.
                if (separator < 0 || data.Sequence != sequence || received + bytes.Length > incoming.Size) throw new InvalidDataException();
                stream.Write(bytes);
                hash.AppendData(bytes);
                received += bytes.Length;
                sequence++;
                progress = new(incoming.Name, received, incoming.Size, true);
            }
            catch (Exception)
            {
                ClearIncoming();
                _ = SendNotice("file-cancel", id);
                return;
            }
        }
        // Raised after the lock is released, so handler code never runs while holding gate.
        Progress?.Invoke(progress);
    }

    private void Complete(string id)
    {
        string name;
        lock (gate)
        {
            if (incoming is null || incoming.Id != id || stream is null || hash is null) return;
            name = incoming.Name;
            try
            {
                // The stream is closed before the check so the temporary file can be moved, or
                // deleted on failure.
                stream.Dispose();
                stream = null;
                if (received != incoming.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(incoming.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
                // Move without overwrite: a file that appeared at the destination meanwhile is kept.
                File.Move(temporary, destination, false);
                // Clearing temporary first keeps ClearIncoming from deleting the file just moved
                // into place.
                temporary = "";
                ClearIncoming();
            }
            catch (Exception)
            {
                ClearIncoming();
                _ = SendNotice("file-cancel", id);
                return;
            }
        }
        _ = SendNotice("file-delivered", id);
        Status?.Invoke($"Arquivo {name} recebido e verificado por SHA-256.");
    }
}
