using System.Drawing;
using Zalvivio.Remote.Windows;

namespace Zalvivio.Remote.Tests;

public class WindowsRulesTests
{
    [Fact]
    public void FramePacerCountsOnlyTheNewestFramesFirstAcknowledgement()
    {
        var pacer = new FramePacer();
        var old = pacer.BeginFrame();
        var newest = pacer.BeginFrame();
        // An acknowledgement of a superseded frame does not mark support.
        pacer.Acknowledge(old, true, 800, 600);
        Assert.False(pacer.Supported);
        // A zero width marks support but records no region base.
        pacer.Acknowledge(newest, true, 0, 600);
        Assert.True(pacer.Supported);
        Assert.Null(pacer.RegionBase);
        // A repeat acknowledgement of the same frame is ignored.
        pacer.Acknowledge(newest, true, 800, 600);
        Assert.Null(pacer.RegionBase);
        var third = pacer.BeginFrame();
        pacer.Acknowledge(third, true, 800, 600);
        Assert.Equal((third, new Size(800, 600)), pacer.RegionBase);
        // Starting a new frame clears the base.
        pacer.BeginFrame();
        Assert.Null(pacer.RegionBase);
    }

    [Fact]
    public void ShortcutArgumentsRefuseBadIdProfileOrServer()
    {
        var client = new RecentClient("123456789012", "Cliente", "wss://relay.test:7443/remote", DateTimeOffset.UtcNow);
        Assert.Equal("--connect 123456789012 --profile casa-2 --endpoint \"wss://relay.test:7443/remote\"", ClientShortcuts.Arguments(client, "casa-2"));
        Assert.Throws<InvalidDataException>(() => ClientShortcuts.Arguments(client with { Id = "12345678901a" }, "casa"));
        Assert.Throws<InvalidDataException>(() => ClientShortcuts.Arguments(client, "casa --x"));
        Assert.Throws<InvalidDataException>(() => ClientShortcuts.Arguments(client with { Server = "https://relay.test/remote" }, "casa"));
        // An embedded quote would end the quoted endpoint and add arguments.
        Assert.Throws<InvalidDataException>(() => ClientShortcuts.Arguments(client with { Server = "wss://relay.test/remote\" --x" }, "casa"));
    }
}
