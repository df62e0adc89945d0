using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Zalvivio.Remote.Core;
using Zalvivio.Remote.RelayServer;

namespace Zalvivio.Remote.Tests;

/// <summary>Starts the relay stand-in in-process on a free loopback port.</summary>
public sealed class RelayFixture : IAsyncLifetime
{
    private WebApplication app = null!;
    public string Pin { get; private set; } = "";
    public Uri Uri { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        (app, Pin) = RelayHost.Create(["--urls", "https://127.0.0.1:0"]);
        await app.StartAsync();
        // Port 0 picks a free port; app.Urls gives the bound one only after StartAsync.
        Uri = new Uri(app.Urls.First().Replace("https://", "wss://") + "/remote");
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    public async Task<RemotePeer> Peer(string? pin = null)
    {
        var peer = new RemotePeer(ECDsa.Create(ECCurve.NamedCurves.nistP256), "teste", pin ?? Pin);
        await peer.ConnectAsync(Uri);
        return peer;
    }

    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 × 50 ms, about 10 seconds; the final check fails the test on timeout.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>True while the peer is idle: RotatePassword refuses otherwise.</summary>
    public static bool Idle(RemotePeer peer)
    {
        // When idle, the probe also rotates the password.
        try { peer.RotatePassword(); return true; }
        catch (InvalidOperationException) { return false; }
    }
}
