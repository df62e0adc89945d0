/*
 * Holds the main window's shared state and its lifetime. The constructor sets up a layout that
 * collapses to one column on narrow windows and loads the local store and identity. It connects
 * and opens any startup target on load, runs a one-second reconnect timer, and registers a global
 * hotkey that stops the session. Closing runs an asynchronous cleanup: the first close is
 * cancelled and Close() is called again once cleanup finishes. UI() is the single path other
 * threads use to touch controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Security.Claims;
using System.Text.Json;
using Zalvivio.Remote.Core;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace Zalvivio.Remote.Windows;

public partial class MainWindow : Window
{
    internal RemotePeer? CurrentPeer => peer;
    /// <summary>
    /// This is false until a capture loop has created a pacer.
    /// </summary>
    internal bool FrameAcknowledgementsActive => framePacer?.Supported ?? false;
    private readonly LocalStore store;
    private readonly AutomaticDeviceAuthentication automaticAuthentication;
    private RemotePeer? peer;
    private ViewerWindow? viewer;
    private SessionBanner? banner;
    private CancellationTokenSource? capture;
    private bool closing;
    private IntPtr handle;
    /// <summary>
    /// The capture thread and the data handler share this index, so it is read and written with
    /// Volatile.
    /// </summary>
    private int monitor;
    private FileTransfer? transfer;
    private FramePacer? framePacer;
    private bool connecting, retryEnabled;
    private DateTime nextRetry;
    /// <summary>
    /// The timer ticks every second, but ConnectServer runs only after `nextRetry` has passed.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer reconnectTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly ReconnectPolicy retryPolicy = new();
    private int revealSequence;
    private bool refreshingPassword;
    /// <summary>
    /// This holds a typed password until the session it was typed for actually starts.
    /// </summary>
    private (string Id, string Password, string Server)? pendingClientPassword;

    internal string StartupTargetId { get; set; } = "";
    internal string StartupServer { get; set; } = "";

    public MainWindow()
    {
        InitializeComponent();
        SizeChanged += (_, _) =>
        {
            // Below 730 pixels the connect card moves from column 2 to row 2, and the 14-pixel gap
            // moves from the column to the row.
            var narrow = ActualWidth < 730;
            Cards.ColumnDefinitions[0].Width = new(1, GridUnitType.Star);
            Cards.ColumnDefinitions[1].Width = new(narrow ? 0 : 14);
            Cards.ColumnDefinitions[2].Width = narrow ? new(0) : new(1, GridUnitType.Star);
            Grid.SetColumn(ConnectCard, narrow ? 0 : 2);
            Grid.SetRow(ConnectCard, narrow ? 2 : 0);
            Cards.RowDefinitions[1].Height = new(narrow ? 14 : 0);
            FooterDetail.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        };
        store = new();
        automaticAuthentication = new(store);
        ServerAddress.Text = store.Server;
        CertificatePin.Text = store.CertificatePin;
        ComputerText.Text = Environment.MachineName;
        // The displayed ID comes from the identity's public key, grouped in threes.
        IdText.Text = FormatId(Protocol.DeviceId(store.Identity.ExportSubjectPublicKeyInfo()));
        Loaded += async (_, _) =>
        {
            if (store.ServerConfigured) await ConnectServer();
            // The startup target runs after the connect attempt. If that attempt failed,
            // ConnectClient reports "connect first".
            if (StartupTargetId != "") await ConnectClient(StartupTargetId, StartupServer);
        };
        reconnectTimer.Tick += async (_, _) =>
        {
            if (!retryEnabled || connecting || closing) return;
            // While connected, the tick only keeps the lamp green.
            if (peer?.Connected == true) { ConnectionLamp.Fill = System.Windows.Media.Brushes.ForestGreen; return; }
            ConnectionLamp.Fill = System.Windows.Media.Brushes.DarkGoldenrod;
            if (DateTime.UtcNow >= nextRetry) await ConnectServer();
        };
        reconnectTimer.Start();
        SourceInitialized += (_, _) =>
        {
            handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            System.Windows.Interop.HwndSource.FromHwnd(handle)?.AddHook(WindowMessage);
            // The hotkey ID 1 must match the ID checked in WindowMessage. On failure the Win32
            // error code is shown.
            if (!Desktop.RegisterHotKey(handle, 1, 0x4007, 0x79))
                StatusText.Text = "Atalho de encerramento indisponível (Windows " + Marshal.GetLastWin32Error() + "). Use o botão Encerrar agora.";
        };
        Closing += async (_, closingArgs) =>
        {
            if (closing) return;
            // The first close is cancelled so the asynchronous cleanup can finish. Setting
            // `closing` lets the second Close() pass through, and it also stops queued UI() work.
            closingArgs.Cancel = true;
            closing = true;
            retryEnabled = false;
            reconnectTimer.Stop();
            capture?.Cancel();
            Desktop.Release();
            viewer?.Close();
            banner?.Close();
            transfer?.Dispose();
            if (peer is not null) await peer.DisposeAsync();
            Desktop.UnregisterHotKey(handle, 1);
            // The identity is disposed last, after the peer that uses it.
            store.Identity.Dispose();
            await Task.Yield();
            Close();
        };
    }

    /// <summary>
    /// Splits the ID into groups of three: "123456789012" becomes "123 456 789 012". Characters
    /// past the last full group are dropped.
    /// </summary>
    private static string FormatId(string id) => string.Join(" ", Enumerable.Range(0, id.Length / 3).Select(i => id.Substring(i * 3, 3)));

    private void UI(Action action)
    {
        // `closing` is checked both when queuing and when running, because the window may start
        // closing in between.
        if (!closing) Dispatcher.BeginInvoke(() => { if (!closing) action(); });
    }

    private nint WindowMessage(nint hwnd, int msg, nint wparam, nint lparam, ref bool handled)
    {
        // Only the hotkey message carrying ID 1 stops the session; all other messages pass through
        // unhandled.
        if (msg == 0x0312 && wparam.ToInt32() == 1) { Stop_Click(this, new()); handled = true; }
        return 0;
    }
}
