/*
 * Shows a remote peer's screen and forwards local mouse, wheel and keyboard input through
 * RemotePeer as SessionData messages. QueueFrame takes incoming full frames and regions. It keeps
 * only the newest one and runs a single background loop that decodes off the UI thread, applies
 * the result on the dispatcher and answers each item with a frame-ack carrying the resulting pixel
 * size, or 0×0 when nothing was applied. A region patches the shown bitmap only when its baseline
 * matches the displayed sequence and monitor. Pointer positions are normalized to 0–65535
 * according to the current display mode.
 */
using Zalvivio.Remote.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zalvivio.Remote.Windows;

public partial class ViewerWindow : Window
{
    private readonly RemotePeer peer;
    /// <summary>
    /// ended is set by SessionEnded. It stops SafeSend from sending and keeps the Closing handler
    /// from ending the peer again.
    /// </summary>
    private bool ended, fullscreen;
    /// <summary>
    /// This stays -1 until a frame is applied. SafeSend stamps it onto every outgoing message.
    /// </summary>
    private int displayedMonitor = -1;
    internal int DisplayedMonitor => displayedMonitor;
    internal int AppliedFrames { get; private set; }
    /// <summary>
    /// Environment.TickCount64 value of the last move check, used to throttle moves to one per 30
    /// ms.
    /// </summary>
    private long lastMove;
    /// <summary>
    /// Sequence (Code) of the last applied frame or region. The next region's baseline must equal
    /// it.
    /// </summary>
    private int displayedSequence;
    private readonly Action? sendFile, shortcut;
    /// <summary>
    /// Guards pendingFrame and renderingFrame between QueueFrame callers and the background loop.
    /// </summary>
    private readonly object frameGate = new();
    /// <summary>
    /// Cancelled when the window closes. It aborts pending dispatcher calls, refuses new frames and
    /// stops title updates on error.
    /// </summary>
    private readonly CancellationTokenSource frameLifetime = new();
    /// <summary>
    /// Holds only the newest unprocessed frame or region; a newer arrival overwrites it, so stale updates
    /// are dropped rather than queued.
    /// </summary>
    private SessionData? pendingFrame;
    /// <summary>
    /// True while a ProcessFrames loop is running, so at most one loop exists at a time.
    /// </summary>
    private bool renderingFrame;

    internal int PendingFrames
    {
        get { lock (frameGate) return pendingFrame == null ? 0 : 1; }
    }

    public ViewerWindow(RemotePeer peer, Action? sendFile = null, Action? shortcut = null)
    {
        InitializeComponent();
        this.peer = peer;
        this.sendFile = sendFile;
        this.shortcut = shortcut;
        // The handler is async, so the window closes without waiting. The release is sent first,
        // then the peer is ended, unless SessionEnded already ran.
        Closing += async (_, _) =>
        {
            if (!ended) await SafeSend(new SessionData("release", "", 0, 0, 0, false, -1));
            if (!ended)
            {
                try { await this.peer.EndAsync(); } catch (Exception) { }
            }
        };
        // Losing activation sends a release message, the same one sent before a monitor switch.
        Deactivated += async (_, _) => await SafeSend(new SessionData("release", "", 0, 0, 0, false, -1));
        Closed += (_, _) =>
        {
            frameLifetime.Cancel();
            // Clearing the slot lets a running loop find nothing on its next pass and exit.
            lock (frameGate) pendingFrame = null;
        };
        // Original-size mode divides pixel sizes by the DPI scale, so the layout is recomputed
        // whenever the DPI changes.
        DpiChanged += (_, _) => ApplyDisplayMode();
    }

    public void SessionEnded() { ended = true; Close(); }

    public void SetMonitors(MonitorInfo[] monitors)
    {
        MonitorSelector.ItemsSource = monitors;
        // Prefers the primary monitor, falls back to the first, and yields null for an empty
        // array.
        MonitorSelector.SelectedItem = monitors.FirstOrDefault(m => m.Primary) ?? monitors.FirstOrDefault();
    }

    /// <summary>
    /// Decodes on the calling thread and applies the frame with sequence 0. Because a region needs
    /// a baseline above 0, no region can build on a frame set here.
    /// </summary>
    public void SetFrame(string data, int monitor = 0)
    {
        try { ApplyFrame(DecodeFrame(data), monitor); }
        catch (Exception exception) when (exception is FormatException or IOException or NotSupportedException)
        {
            Title = "Quadro inválido — encerre e tente novamente";
        }
    }

    private static BitmapImage DecodeFrame(string data)
    {
        var bytes = Convert.FromBase64String(data);
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the stream afterwards is
        // fine. Freeze lets the image be handed from the pool thread to the dispatcher.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void ApplyFrame(BitmapSource image, int monitor, int sequence = 0)
    {
        RemoteImage.Source = image;
        displayedMonitor = monitor;
        displayedSequence = sequence;
        AppliedFrames++;
        ApplyDisplayMode();
    }

    /// <summary>
    /// Data is "baseline:base64 PNG", Code is the new sequence and X/Y give the top-left pixel of
    /// the patch.
    /// </summary>
    private async Task ApplyRegionAsync(SessionData frame)
    {
        var applied = new Size();
        var separator = frame.Data.IndexOf(':');
        if (separator > 0 && frame.Code > 0 && frame.X >= 0 && frame.Y >= 0 &&
            int.TryParse(frame.Data.AsSpan(0, separator), out var baseline) && baseline > 0)
        {
            using var stream = new MemoryStream(Convert.FromBase64String(frame.Data[(separator + 1)..]));
            var decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.Default).Frames[0];
            var width = decoder.PixelWidth;
            var height = decoder.PixelHeight;
            // The long product avoids int overflow. The cap is 4194304 pixels, for example
            // 2048×2048.
            if (width > 0 && height > 0 && (long)width * height <= 4194304)
            {
                var converted = new FormatConvertedBitmap(decoder, PixelFormats.Bgr24, null, 0);
                // Bgr24 uses three bytes per pixel, so a 100-pixel-wide patch has a 300-byte
                // stride.
                var stride = width * 3;
                var pixels = new byte[stride * height];
                converted.CopyPixels(pixels, stride, 0);
                applied = await Dispatcher.InvokeAsync(() =>
                {
                    // The check is repeated on the UI thread because a newer frame may have
                    // replaced the image. Example: on a 1920-pixel-wide source, a 100-wide patch
                    // fits only up to X = 1820.
                    if (displayedSequence != baseline || displayedMonitor != frame.Monitor ||
                        RemoteImage.Source is not BitmapSource source ||
                        frame.X > source.PixelWidth - width || frame.Y > source.PixelHeight - height)
                        return new Size();
                    // The first region after a full frame copies the frozen image into a writable
                    // Bgr24 bitmap. Later regions write into that same bitmap.
                    var writable = source as WriteableBitmap ?? new WriteableBitmap(new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0));
                    writable.WritePixels(new Int32Rect(frame.X, frame.Y, width, height), pixels, stride, 0);
                    RemoteImage.Source = writable;
                    // The next region must name this Code as its baseline.
                    displayedSequence = frame.Code;
                    AppliedFrames++;
                    return new Size(writable.PixelWidth, writable.PixelHeight);
                }, System.Windows.Threading.DispatcherPriority.Render, frameLifetime.Token);
            }
        }
        // Sent even when the region was rejected, with size 0×0 in that case.
        await SafeSend(new SessionData("frame-ack", "", (int)applied.Width, (int)applied.Height, frame.Code, true, -1));
    }

    /// <summary>
    /// Overwrites any unprocessed item. A new loop starts only if none is running. The cancellation
    /// check shares the lock with the Closed handler's clearing.
    /// </summary>
    internal void QueueFrame(SessionData data)
    {
        lock (frameGate)
        {
            if (frameLifetime.IsCancellationRequested) return;
            pendingFrame = data;
            if (renderingFrame) return;
            renderingFrame = true;
        }
        _ = Task.Run(ProcessFrames);
    }

    /// <summary>
    /// Takes and clears the slot under the lock. It resets renderingFrame inside the same lock when
    /// the slot is empty, so a frame queued right afterwards starts a fresh loop instead of being
    /// lost.
    /// </summary>
    private async Task ProcessFrames()
    {
        while (true)
        {
            SessionData? data;
            lock (frameGate)
            {
                data = pendingFrame;
                pendingFrame = null;
                if (data == null)
                {
                    renderingFrame = false;
                    return;
                }
            }
            try
            {
                if (data.Kind == "frame")
                {
                    // A full frame carries its sequence in Code and its monitor in Monitor, as a
                    // region does; regions may build on it once it is acknowledged with its pixel size.
                    var image = DecodeFrame(data.Data);
                    // Cancellation from a closed window is not caught below, so it ends the loop.
                    await Dispatcher.InvokeAsync(() => ApplyFrame(image, data.Monitor, data.Code), System.Windows.Threading.DispatcherPriority.Render, frameLifetime.Token);
                    await SafeSend(new SessionData("frame-ack", "", image.PixelWidth, image.PixelHeight, data.Code, true, -1));
                    continue;
                }
                // Any other kind is dropped without an acknowledgement.
                if (data.Kind != "frame-region") continue;
                await ApplyRegionAsync(data);
            }
            catch (Exception exception) when (exception is not OperationCanceledException &&
                                             exception is not AppDomainUnloadedException)
            {
                await SafeSend(new SessionData("frame-ack", "", 0, 0, data.Code, true, -1));
            }
        }
    }

    /// <summary>
    /// Selection events can fire while XAML is still loading, before the named elements are
    /// assigned.
    /// </summary>
    private void DisplayMode_Changed(object? sender, System.Windows.Controls.SelectionChangedEventArgs? e)
    {
        if (RemoteImage != null) ApplyDisplayMode();
    }

    /// <summary>
    /// Index 0 shows pixels one-to-one with scrollbars, index 2 stretches to fill, and anything
    /// else scales uniformly. Example: a 1920-pixel frame at 150% DPI becomes 1280 units wide.
    /// </summary>
    internal void ApplyDisplayMode()
    {
        if (RemoteImage == null || ImageViewport == null) return;
        var original = DisplayModeSelector.SelectedIndex == 0;
        ImageViewport.HorizontalScrollBarVisibility = ImageViewport.VerticalScrollBarVisibility = original ?
            System.Windows.Controls.ScrollBarVisibility.Auto : System.Windows.Controls.ScrollBarVisibility.Disabled;
        RemoteImage.HorizontalAlignment = original ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Stretch;
        RemoteImage.VerticalAlignment = original ? System.Windows.VerticalAlignment.Center : System.Windows.VerticalAlignment.Stretch;
        if (original && RemoteImage.Source is BitmapSource source)
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            RemoteImage.Width = source.PixelWidth / dpi.DpiScaleX;
            RemoteImage.Height = source.PixelHeight / dpi.DpiScaleY;
            RemoteImage.Stretch = Stretch.Fill;
        }
        else
        {
            RemoteImage.Width = RemoteImage.Height = double.NaN;
            RemoteImage.Stretch = DisplayModeSelector.SelectedIndex == 2 ? Stretch.Fill : Stretch.Uniform;
        }
    }

    /// <summary>
    /// In Fill mode the content covers the whole area. In Uniform mode it is letterboxed and
    /// centered. Example: area 800×600 and pixels 1920×1080 give scale 0.4167, content 800×450 and
    /// a 75-unit top bar. Point (400,300) maps to (32767, 32767), and a point with y below 75
    /// returns false.
    /// </summary>
    internal static bool MapPosition(Size area, Size pixels, Stretch stretch, Point point,
        out int x, out int y)
    {
        x = y = 0;
        if (area.Width <= 0 || area.Height <= 0 || pixels.Width <= 0 || pixels.Height <= 0) return false;
        var width = area.Width;
        var height = area.Height;
        if (stretch == Stretch.Uniform)
        {
            var scale = Math.Min(width / pixels.Width, height / pixels.Height);
            width = scale * pixels.Width;
            height = scale * pixels.Height;
        }

        var left = point.X - ((area.Width - width) / 2);
        var top = point.Y - ((area.Height - height) / 2);
        if (left < 0 || top < 0 || left > width || top > height) return false;
        x = (int)Math.Clamp(left / width * 65535, 0, 65535);
        y = (int)Math.Clamp(top / height * 65535, 0, 65535);
        return true;
    }

    /// <summary>
    /// Uses the control's current rendered size and Stretch, so the mapping follows the active
    /// display mode.
    /// </summary>
    private bool Position(out int x, out int y)
    {
        x = y = 0;
        if (RemoteImage.Source is not BitmapSource image) return false;
        return MapPosition(new Size(RemoteImage.ActualWidth, RemoteImage.ActualHeight),
            new Size(image.PixelWidth, image.PixelHeight), RemoteImage.Stretch,
            Mouse.GetPosition(RemoteImage), out x, out y);
    }

    private async Task SafeSend(SessionData data)
    {
        // The with-expression replaces the caller's Monitor with the displayed one.
        try { if (!ended) await peer.SendDataAsync(data with { Monitor = displayedMonitor }); }
        catch (InvalidDataException)
        {
            if (!frameLifetime.IsCancellationRequested)
                await Dispatcher.InvokeAsync(() => Title = "Sessão somente visualização · controle não autorizado");
        }
        catch (Exception)
        {
            if (!frameLifetime.IsCancellationRequested)
                await Dispatcher.InvokeAsync(() => Title = "Conexão interrompida");
        }
    }

    private async void Mouse_Move(object sender, MouseEventArgs e)
    {
        var now = Environment.TickCount64;
        // lastMove is updated even when the pointer is outside the image, so the throttle still
        // applies.
        if (now - lastMove < 30) return;
        lastMove = now;
        if (Position(out var x, out var y)) await SafeSend(new SessionData("move", "", x, y, 0, false, -1));
    }

    private async Task Button(MouseButtonEventArgs e, bool down)
    {
        if (!Position(out var x, out var y))
        {
            // While captured, a button-up outside the image cannot be mapped. It releases capture
            // and sends a release message instead.
            if (!down)
            {
                RemoteImage.ReleaseMouseCapture();
                await SafeSend(new SessionData("release", "", 0, 0, 0, false, -1));
            }
            return;
        }
        RemoteImage.Focus();
        // Capture keeps the matching button-up coming to this control when the pointer leaves it.
        if (down) RemoteImage.CaptureMouse();
        // Left, right and middle map to 0, 1 and 2. Other buttons send nothing but still take
        // focus and capture.
        var button = e.ChangedButton switch { MouseButton.Left => 0, MouseButton.Right => 1, MouseButton.Middle => 2, _ => -1 };
        if (button >= 0) await SafeSend(new SessionData("button", "", x, y, button, down, -1));
        if (!down) RemoteImage.ReleaseMouseCapture();
        e.Handled = true;
    }

    private async void Mouse_Down(object sender, MouseButtonEventArgs e) => await Button(e, true);
    private async void Mouse_Up(object sender, MouseButtonEventArgs e) => await Button(e, false);

    private async void Mouse_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (Position(out var x, out var y)) { await SafeSend(new SessionData("wheel", "", x, y, e.Delta, false, -1)); e.Handled = true; }
    }

    private async void Key_Down(object sender, KeyEventArgs e) => await Keyboard(e, true);
    private async void Key_Up(object sender, KeyEventArgs e) => await Keyboard(e, false);
    private async Task Keyboard(KeyEventArgs e, bool down)
    {
        // Keys are forwarded only while the image has focus, which a mapped click gives it.
        if (!RemoteImage.IsKeyboardFocused) return;
        // F10 aparece como Key.System com Alt.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Ctrl+Alt+Shift+F10, the combination named in the session banner, stays local and is not
        // forwarded.
        if (key == Key.F10 && KeyboardModifiers()) return;
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        // Keys with no virtual-key code in the range 1–254, such as Key.None, are not forwarded
        // and stay unhandled.
        if (virtualKey is < 1 or > 0xfe) return;
        e.Handled = true;
        await SafeSend(new SessionData("key", "", 0, 0, virtualKey, down, -1));
    }

    private static bool KeyboardModifiers()
    {
        // All three modifiers must be down. Other modifiers are masked out and do not matter.
        return (System.Windows.Input.Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift)) ==
            (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        try { await peer.EndAsync(); } catch (Exception) { }
        // SessionEnded sets ended before closing, so the Closing handler does not end the peer a
        // second time.
        SessionEnded();
    }

    private void Fullscreen_Click(object sender, RoutedEventArgs e)
    {
        fullscreen = !fullscreen;
        WindowStyle = fullscreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = fullscreen ? WindowState.Maximized : WindowState.Normal;
    }

    private async void Monitor_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Runs only for a real MonitorInfo while the peer is active. Until a frame for the new
        // monitor is shown, messages still carry the old displayedMonitor.
        if (MonitorSelector.SelectedItem is not MonitorInfo monitor || !peer.Active) return;
        await SafeSend(new SessionData("release", "", 0, 0, 0, false, -1));
        await SafeSend(new SessionData("monitor-select", "", 0, 0, monitor.Index, false, -1));
    }

    /// <summary>
    /// The callbacks are optional, and these handlers do nothing when they are null.
    /// </summary>
    private void SendFile_Click(object sender, RoutedEventArgs e) => sendFile?.Invoke();
    private void Shortcut_Click(object sender, RoutedEventArgs e) => shortcut?.Invoke();
}
