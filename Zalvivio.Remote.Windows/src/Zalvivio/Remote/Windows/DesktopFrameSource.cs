/*
 * Captures one monitor into a reused 24-bit bitmap and turns it into nothing, a cropped PNG of the
 * changed area, or a full encoded frame. Capture copies the screen and hands the bitmap to
 * EncodeChanged. EncodeChanged snapshots the raw rows into pixels, compares them with the previous
 * snapshot, and then swaps the two buffers. A region is tried only when the caller's region base
 * matches the current size.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace Zalvivio.Remote.Windows;

// Reuses the GDI source surface and PNG encoders across frames. This avoids
// allocating multi-megabyte bitmaps in the hot remote-control path while
// preserving the remote control's PNG codec and data-channel format.
internal sealed class DesktopFrameSource : IDisposable {
	/// <summary>
	/// Recreated only when the monitor size changes, together with graphics, which draws into it.
	/// </summary>
	private Bitmap? surface;
	private Graphics? graphics;
	private byte[] pixels = [];
	private byte[] previous = [];
	private int previousMonitor = -1;
	private Size previousSize;
	internal int EncodedFrames { get; private set; }
	internal CapturedFrame? Capture(int monitor, bool force, Size? regionBase) {
		Screen[] screens = Screen.AllScreens;
		if (monitor < 0 || monitor >= screens.Length) throw new InvalidDataException("Monitor indisponível.");
		Rectangle bounds = screens[monitor].Bounds;
		if (surface is null || surface.Size != bounds.Size) {
			graphics?.Dispose();
			surface?.Dispose();
			surface = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
			graphics = Graphics.FromImage(surface);
		}
		graphics!.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
		return EncodeChanged(surface, monitor, force, regionBase);
	}
	internal CapturedFrame? EncodeChanged(Bitmap bitmap, int monitor, bool force = false, Size? regionBase = null) {
		BitmapData source = bitmap.LockBits(new(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
		try {
			// Rows are packed without stride padding, so a 1920-wide bitmap gives 5760 bytes per
			// row. The checked multiplication throws OverflowException instead of wrapping on huge
			// sizes.
			int rowBytes = bitmap.Width * 3, length = checked(rowBytes * bitmap.Height);
			if (pixels.Length != length) pixels = new byte[length];
			for (int row = 0; row < bitmap.Height; row++) Marshal.Copy(source.Scan0 + row * source.Stride, pixels, row * rowBytes, rowBytes);
		} finally { bitmap.UnlockBits(source); }
		CapturedFrame? result = null;
		// Comparing needs the same monitor and size, so both buffers have equal length. A forced
		// frame skips the comparison and always yields a full frame.
		if (!force && previousMonitor == monitor && previousSize == bitmap.Size) {
			if (pixels.AsSpan().SequenceEqual(previous)) return null;
			// A null region result, from a change that is too large or a PNG that is too big,
			// falls through to the full frame below.
			if (regionBase == bitmap.Size) result = EncodeRegion(bitmap, ChangedBounds(bitmap.Size));
		}
		result ??= new(Desktop.EncodeFrame(bitmap, 1800000), null);
		(pixels, previous) = (previous, pixels);
		previousMonitor = monitor;
		previousSize = bitmap.Size;
		EncodedFrames++;
		return result;
	}
	/// <summary>
	/// Scans each changed row in 32-pixel (96-byte) blocks. A change at pixel 100 marks the block
	/// 96..128, giving left 96 and right 128.
	/// </summary>
	private Rectangle ChangedBounds(Size size) {
		int left = size.Width, top = size.Height, right = 0, bottom = 0, rowBytes = size.Width * 3;
		for (int y = 0; y < size.Height; y++) {
			Span<byte> current = pixels.AsSpan(y * rowBytes, rowBytes), before = previous.AsSpan(y * rowBytes, rowBytes);
			if (current.SequenceEqual(before)) continue;
			top = Math.Min(top, y); bottom = y + 1;
			for (int offset = 0; offset < rowBytes; offset += 32 * 3) {
				int size32 = Math.Min(32 * 3, rowBytes - offset);
				if (!current.Slice(offset, size32).SequenceEqual(before.Slice(offset, size32))) {
					left = Math.Min(left, offset / 3);
					right = Math.Max(right, (offset + size32) / 3);
				}
			}
			// Gives up with Rectangle.Empty once the box exceeds a quarter of the screen (518400
			// pixels at 1920x1080), so a full frame is sent instead.
			if ((long)(right - left) * (bottom - top) > ((long)size.Width * size.Height) / 4) return Rectangle.Empty;
		}
		return Rectangle.FromLTRB(left, top, right, bottom);
	}
	private static CapturedFrame? EncodeRegion(Bitmap bitmap, Rectangle region) {
		if (region.IsEmpty) return null;
		using Bitmap crop = bitmap.Clone(region, PixelFormat.Format24bppRgb);
		using MemoryStream stream = new();
		crop.Save(stream, ImageFormat.Png);
		// PNGs over 256 KiB return null, so the caller sends a full frame instead.
		return stream.Length > 262144 ? null : new(Convert.ToBase64String(stream.ToArray()), region);
	}
	public void Dispose() {
		graphics?.Dispose();
		surface?.Dispose();
		Array.Clear(pixels);
		Array.Clear(previous);
	}
}
