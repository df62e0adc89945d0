/*
 * Produces growing reconnect delays, and Reset restarts the sequence after a successful
 * connection.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace Zalvivio.Remote.Core;

public sealed class ReconnectPolicy
{
    private int attempts;

    public void Reset() => attempts = 0;

    public TimeSpan NextDelay()
    {
        // Successive calls give 1, 2, 4, 8, 16, then 30 seconds from then on, because 32 is
        // capped; up to 499 ms of random jitter is added.
        var seconds = Math.Min(30, Math.Pow(2, Math.Min(attempts++, 5)));
        return TimeSpan.FromSeconds(seconds) + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 500));
    }
}
