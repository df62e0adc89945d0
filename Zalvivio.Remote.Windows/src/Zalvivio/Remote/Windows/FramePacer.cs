/*
 * Numbers outgoing frames and lets the stream wait for the viewer's acknowledgement of the latest
 * one. It also records whether acknowledgements arrive and which frame is the base for region
 * updates.
 */
using System.Drawing;
namespace Zalvivio.Remote.Windows;

// Viewers that never acknowledge a frame keep the ordinary fixed cadence.
internal sealed class FramePacer {
	private readonly object gate = new();
	private TaskCompletionSource? acknowledgement;
	private int sequence;
	private bool supported;
	private (int Sequence, Size Size)? regionBase;
	internal bool Supported { get { lock (gate) return supported; } }
	internal (int Sequence, Size Size)? RegionBase { get { lock (gate) return regionBase; } }
	/// <summary>
	/// Skips 0 when the number wraps. Each new frame clears the region base until that frame is
	/// acknowledged.
	/// </summary>
	internal int BeginFrame() { lock (gate) { sequence = sequence == int.MaxValue ? 1 : sequence + 1; acknowledgement = new(TaskCreationOptions.RunContinuationsAsynchronously); regionBase = null; return sequence; } }
	/// <summary>
	/// Stale or repeated acknowledgements are ignored.
	/// </summary>
	internal void Acknowledge(int value, bool regions = false, int width = 0, int height = 0) { lock (gate) { if (value != sequence || acknowledgement is null || acknowledgement.Task.IsCompleted) return; supported = true; if (regions && width > 0 && height > 0) regionBase = (value, new(width, height)); acknowledgement.TrySetResult(); } }
	internal async Task WaitAsync(CancellationToken ct) {
		Task? wait; int timeout;
		// Waits up to 2 s once acknowledgements have been seen and 300 ms for the first frame, and
		// otherwise does not wait at all. A timeout is swallowed.
		lock (gate) { wait = acknowledgement?.Task; timeout = supported ? 2000 : sequence == 1 ? 300 : 0; }
		if (wait is null || timeout == 0) return;
		try { await wait.WaitAsync(TimeSpan.FromMilliseconds(timeout), ct); } catch (TimeoutException) { }
	}
}
