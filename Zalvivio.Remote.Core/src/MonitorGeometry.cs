/*
 * Converts a point in 0–65535 units on one monitor into 0–65535 units across the given desktop
 * rectangle, passing through absolute pixel positions.
 */
namespace Zalvivio.Remote.Core;

public static class MonitorGeometry
{
    public static (int X, int Y) ToVirtual(int x, int y, MonitorInfo monitor, int left, int top, int width, int height)
    {
        if (monitor.Width < 1 || monitor.Height < 1 || width < 1 || height < 1) throw new InvalidDataException("Geometria de monitor inválida.");
        // Scaling by Width-1 maps 65535 to the monitor's last pixel; for example, x=65535 with
        // Left 0 and Width 1920 gives px 1919.
        var px = monitor.Left + (long)Math.Clamp(x, 0, 65535) * (monitor.Width - 1) / 65535;
        var py = monitor.Top + (long)Math.Clamp(y, 0, 65535) * (monitor.Height - 1) / 65535;
        return ((int)((px - left) * 65535 / Math.Max(1, width - 1)), (int)((py - top) * 65535 / Math.Max(1, height - 1)));
    }
}
