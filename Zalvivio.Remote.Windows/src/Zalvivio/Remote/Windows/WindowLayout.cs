/*
 * Gives a window the application icon. A normal-state window other than the session banner is then
 * shrunk to fit its screen's working area and moved back inside it. Sizes are converted from
 * device pixels to WPF units using the window's DPI.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zalvivio.Remote.Windows;

internal static class WindowLayout
{
    /// <summary>
    /// Keeps a 24-unit margin but never goes below 240×200 unless the desired size is smaller.
    /// Example: desired 1400×900 in a 1280×720 area gives 1256×696.
    /// </summary>
    internal static Size Fit(Size desired, Size work) =>
        new(Math.Min(desired.Width, Math.Max(240, work.Width - 24)),
            Math.Min(desired.Height, Math.Max(200, work.Height - 24)));

    internal static void Apply(Window window)
    {
        window.Icon = BitmapFrame.Create(new Uri(
            "pack://application:,,,/Zalvivio Remote;component/Assets/zalvivio.ico"));
        // The banner places itself, and maximized or minimized windows keep their state-managed
        // size.
        if (window is SessionBanner || window.WindowState != WindowState.Normal) return;
        var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle);
        var dpi = VisualTreeHelper.GetDpi(window);
        var work = new Size(screen.WorkingArea.Width / dpi.DpiScaleX,
            screen.WorkingArea.Height / dpi.DpiScaleY);
        var size = Fit(new Size(window.ActualWidth, window.ActualHeight), work);
        // Minimums are lowered first so a larger MinWidth or MinHeight cannot override the fitted
        // size.
        window.MinWidth = Math.Min(window.MinWidth, size.Width);
        window.MinHeight = Math.Min(window.MinHeight, size.Height);
        window.Width = size.Width;
        window.Height = size.Height;
        var composition = PresentationSource.FromVisual(window)?.CompositionTarget;
        // Without a presentation source the size is still fitted but the position is left alone.
        if (composition == null) return;
        // The work-area corner is given in device pixels and is converted to WPF units to match
        // Left and Top.
        var origin = composition.TransformFromDevice.Transform(
            new Point(screen.WorkingArea.Left, screen.WorkingArea.Top));
        window.Left = Math.Clamp(window.Left, origin.X, origin.X + work.Width - size.Width);
        window.Top = Math.Clamp(window.Top, origin.Y, origin.Y + work.Height - size.Height);
    }
}
