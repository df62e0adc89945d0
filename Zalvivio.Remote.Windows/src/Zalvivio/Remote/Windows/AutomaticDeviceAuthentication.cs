using Zalvivio.Remote.Core;

namespace Zalvivio.Remote.Windows;

/// <summary>
/// Signs the peer in without typing: the saved personal login, else the saved device credentials,
/// else a new device-only account that is then kept. A refused saved login falls through.
/// </summary>
internal sealed class AutomaticDeviceAuthentication(LocalStore store)
{
    internal async Task EnsureAsync(RemotePeer peer)
    {
        if (peer.Account is not null) return;
        foreach (var saved in new[] { store.SavedLogin(), store.DeviceAccessCredentials() })
        {
            if (saved is null) continue;
            try { await peer.CommandAsync<AccountInfo>("login", saved); return; }
            catch (InvalidOperationException) { }
        }
        var device = new Credentials(peer.Id + "." + Protocol.Password()[..8].ToLowerInvariant() + "@devices.zalvivio.invalid", Protocol.Password(), "Dispositivo " + peer.Id);
        await peer.CommandAsync<AccountInfo>("register", device);
        store.SaveDeviceAccessCredentials(device);
    }
}
