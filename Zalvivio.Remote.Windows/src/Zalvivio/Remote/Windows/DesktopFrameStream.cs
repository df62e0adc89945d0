/*
 * Streams one session's desktop frames to the viewer. It sends the monitor list first, then loops:
 * it captures on the thread pool, sends a full or region frame, waits on the pacer for the
 * viewer's acknowledgement and pads to a target interval. The loop stops when cancelled, when the
 * channel goes inactive, when its session id changes or when no interactive desktop is available.
 */
using System.Drawing;
using System.Text.Json;
namespace Zalvivio.Remote.Windows;

internal static class DesktopFrameStream {
	internal static async Task RunAsync(Zalvivio.Remote.Core.ISessionChannel channel, FramePacer pacer, Func<int> getMonitor, CancellationToken ct) {
		string session = channel.SessionId;
		using DesktopFrameSource source = new();
		var lastFullFrame = System.Diagnostics.Stopwatch.StartNew();
		bool lastWasRegion = false;
		await channel.SendDataAsync(new("monitors", JsonSerializer.Serialize(Desktop.Monitors(), Zalvivio.Remote.Core.Protocol.Json), 0, 0, 0, false, -1), session);
		while (!ct.IsCancellationRequested && channel.Active && channel.SessionId == session && Desktop.InteractiveDesktopAvailable()) {
			var elapsed = System.Diagnostics.Stopwatch.StartNew();
			int monitor = getMonitor();
			var regionBase = pacer.RegionBase;
			// The && binds before the ||. A full frame is forced right after a region frame once
			// regions stop being offered, or when the last full frame is over 1 s old (10 s while
			// regions are offered).
			bool forceFull = lastWasRegion && regionBase is null || lastFullFrame.ElapsedMilliseconds >= (regionBase is null ? 1000 : 10000);
			var captured = await Task.Run(() => source.Capture(monitor, forceFull, regionBase?.Size), ct);
			if (captured is null) {
				await Task.Delay(regionBase is null ? 40 : 25, ct);
				continue;
			}
			ct.ThrowIfCancellationRequested();
			int sequence = pacer.BeginFrame();
			Zalvivio.Remote.Core.SessionData data;
			if (captured.Region is { } r && regionBase is { } baseInfo) {
				data = new Zalvivio.Remote.Core.SessionData("frame-region", FormattableString.Invariant($"{baseInfo.Sequence}:{captured.Image}"), r.X, r.Y, sequence, false, monitor);
			} else {
				data = new Zalvivio.Remote.Core.SessionData("frame", captured.Image, 0, 0, sequence, false, monitor);
				lastFullFrame.Restart();
			}
			lastWasRegion = captured.Region is not null;
			await channel.SendDataAsync(data, session);
			await pacer.WaitAsync(ct);
			// Pads the cycle to its target, so 30 ms spent with acknowledgements but no regions
			// adds 50 ms more.
			int delay = (pacer.RegionBase is not null ? 55 : pacer.Supported ? 80 : 150) - (int)elapsed.ElapsedMilliseconds;
			if (delay > 0) await Task.Delay(delay, ct);
		}
	}
}
