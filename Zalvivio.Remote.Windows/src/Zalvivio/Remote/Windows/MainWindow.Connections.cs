/*
 * Connects this machine to a relay server over a secure WebSocket and wires one RemotePeer's
 * events into the window. Consent requests, status text, file offers, session start and end, and
 * incoming session data are handled here, with data routed by kind and by whether this side is
 * host or viewer. StartSession and EndSession build and tear down the per-session pieces: banner
 * and capture loop on the host, viewer on the client. The remaining handlers request outgoing
 * connections, create and send permanent grants, make shortcuts and manage the access password.
 * Handlers compare `peer == current` so events from a replaced peer leave the current UI alone.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Text.Json;
using System.Windows;
using Zalvivio.Remote.Core;
using Microsoft.Win32;

namespace Zalvivio.Remote.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Runs from the Connect button, from window load and from the reconnect timer. The finally
    /// block always clears `connecting` and, when the connection did not end up connected, turns
    /// the lamp red and schedules the next timer attempt.
    /// </summary>
    private async Task ConnectServer()
    {
        // A call made while a connect is in progress or while the window is closing returns at
        // once.
        if (connecting || closing) return;
        connecting = true;
        try
        {
            // Replacing the peer would drop a live session, so this is refused. The message
            // reaches the user through the generic catch below.
            if (peer?.Active == true) throw new InvalidOperationException("Encerre a sessão antes de trocar de servidor.");
            var uri = new Uri(ServerAddress.Text.Trim());
            if (uri.Scheme != "wss" || uri.AbsolutePath != "/remote" || uri.UserInfo != "")
                throw new InvalidOperationException("Use wss://seu-servidor:porta/remote sem credenciais no endereço.");
            // The address and pin are saved before connecting, so an address that fails is still
            // kept. Enabling retry lets the timer keep retrying it.
            store.SaveServer(uri.ToString(), CertificatePin.Text.Trim());
            retryEnabled = true;
            ConnectionLamp.Fill = System.Windows.Media.Brushes.DarkGoldenrod;
            // The old peer and transfer are disposed before the new ones are built, so only one
            // peer feeds events into this window.
            if (peer is not null) await peer.DisposeAsync();
            transfer?.Dispose();
            var current = new RemotePeer(store.Identity, Environment.MachineName, CertificatePin.Text.Trim());
            peer = current;
            // CanHostSession receives the check itself rather than its current result, so it is
            // evaluated each time it is used.
            current.CanHostSession = Desktop.InteractiveDesktopAvailable;
            var saved = store.SavedAccessPassword();
            // An empty saved value means no custom password, and the peer keeps its own temporary
            // one.
            if (saved != "") current.SetAccessPassword(saved);
            // The lambda captures this connection's server URI, so incoming permanent grants are
            // resolved against this server.
            current.ResolvePermanent = (user, device) => store.Incoming(user, device, uri.ToString());
            transfer = new(current);
            // Peer and transfer events can arrive off the UI thread. UI() moves them onto the
            // dispatcher and drops them once the window is closing.
            transfer.Status += text => UI(() =>
            {
                StatusText.Text = text;
                store.Audit("file_transfer_status");
            });
            // The offer is ignored if the session ended or the transfer was cleared before the
            // dispatcher ran this. The prompt defaults to No, and declining rejects the offer.
            transfer.Offered += offer => UI(async () =>
            {
                if (!current.Active || transfer is null) return;
                if (MessageBox.Show(this, $"{offer.Name}\n{offer.Size:N0} bytes\n\nDeseja receber este arquivo?", "Transferência autorizada", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                { await transfer.RejectAsync(offer.Id); return; }
                // The offered name is only a suggestion. Cancelling the dialog rejects the offer,
                // and any failure while accepting shows the error and rejects it.
                var dialog = new SaveFileDialog { FileName = offer.Name, Title = "Escolha um novo nome para salvar o arquivo", OverwritePrompt = true };
                try
                {
                    if (dialog.ShowDialog(this) == true) await transfer.AcceptAsync(offer.Id, dialog.FileName);
                    else await transfer.RejectAsync(offer.Id);
                }
                catch (Exception ex) { StatusText.Text = ex.Message; await transfer.RejectAsync(offer.Id); }
            });
            current.Status += text =>
            {
                // On the viewer side, an authentication failure against a 12-character remote ID
                // forgets the remembered password for that ID. An IOException while forgetting it
                // is ignored.
                if (!current.IsHost && text.StartsWith("Falha de autenticação", StringComparison.Ordinal) && current.RemoteDeviceId.Length == 12)
                    try { store.ForgetClientPassword(current.RemoteDeviceId); } catch (IOException) { }
                UI(() => { if (peer == current) StatusText.Text = text; });
            };
            // When all four conditions on the next line hold, the request is approved without the
            // consent panel. Otherwise the panel is shown and the local user decides.
            current.ConsentRequested += id => UI(async () =>
            {
                if (!current.RequiresLocalConsent && store.DirectPasswordAccess && current.HasCustomAccessPassword && Desktop.InteractiveDesktopAvailable())
                {
                    try
                    {
                        // Any earlier banner is replaced so only one banner is open for the new
                        // session.
                        banner?.Close();
                        banner = new SessionBanner(() => Stop_Click(this, new()));
                        banner.Show();
                        // Yielding at Background priority lets the banner render before approval.
                        // If the interactive desktop disappeared in the meantime, the session is
                        // ended instead.
                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                        if (!Desktop.InteractiveDesktopAvailable())
                        {
                            await current.EndAsync("");
                            return;
                        }
                        // Pre-authorized access grants control but never file transfer.
                        await current.ApproveAsync(new(true, false));
                        store.Audit("password_access_pre_authorized", id);
                    }
                    catch (Exception ex)
                    {
                        // On any failure the banner is removed and the session is ended. Errors
                        // from ending it are swallowed, because the status already shows the
                        // cause.
                        banner?.Close();
                        banner = null;
                        StatusText.Text = "Acesso não iniciado: " + ex.Message;
                        try { await current.EndAsync(""); } catch (Exception) { }
                    }
                    return;
                }
                // A requester whose email has the device-account suffix and who is not a
                // technician is shown only by device ID. Otherwise the role label and email are
                // shown with the grouped ID.
                ConsentText.Text = current.RemoteUserEmail.EndsWith("@devices.zalvivio.invalid", StringComparison.OrdinalIgnoreCase) && current.RemoteUserRole != "technician"
                    ? $"Solicitante sem conta pessoal · dispositivo {FormatId(id)}"
                    : $"{(current.RemoteUserRole == "technician" ? "Técnico Zalvivio: " : "Conta de cliente: ")}{current.RemoteUserEmail} · ID: {FormatId(id)}";
                // The panel opens with control allowed and files denied. The window is restored
                // and activated so the request is seen.
                AllowControl.IsChecked = true; AllowFiles.IsChecked = false;
                ConsentPanel.Visibility = Visibility.Visible;
                Show(); WindowState = WindowState.Normal; Activate();
                store.Audit("consent_requested", id);
            });
            current.Started += () => UI(() => StartSession(current));
            // Ended tears down the UI only while `current` is still the active peer, so disposing
            // an old peer does not end the new one's session.
            current.Ended += () => UI(() => { if (peer == current) EndSession(); });
            current.Data += data =>
            {
                // Kinds starting with "file-" are left to the transfer handler.
                if (data.Kind.StartsWith("file-", StringComparison.Ordinal)) return;
                // A permanent grant is accepted only on the viewer side, and only if all of these
                // match: the signed-in account ID, this device as requester, the remote device as
                // host, the same server compared case-insensitively, and a 32-character secret.
                // Any mismatch throws.
                if (data.Kind == "permanent-grant" && !current.IsHost)
                {
                    var grant = JsonSerializer.Deserialize<PermanentAccess>(data.Data, Protocol.Json) ?? throw new InvalidDataException();
                    if (current.Account is null || grant.UserId != current.Account.Id ||
                        grant.RequesterDevice != current.Id || grant.HostId != current.RemoteDeviceId || !grant.Server.Equals(uri.ToString(), StringComparison.OrdinalIgnoreCase) ||
                        grant.Secret.Length != 32) throw new InvalidDataException();
                    store.SavePermanent(grant, false);
                    UI(() => StatusText.Text = "Acesso permanente recebido para esta conta e este computador.");
                    return;
                }
                if (current.IsHost)
                {
                    // Frame acknowledgements feed the pacer created by CaptureLoop. A null pacer
                    // ignores them.
                    if (data.Kind == "frame-ack") { framePacer?.Acknowledge(data.Code, data.Down, data.X, data.Y); return; }
                    if (data.Kind == "monitor-select")
                    {
                        // The index must exist in the current monitor list. Desktop.Release runs
                        // before the switch, and the Volatile write publishes the index to the
                        // capture loop's thread.
                        if (!Desktop.Monitors().Any(m => m.Index == data.Code)) throw new InvalidDataException("Monitor inválido.");
                        Desktop.Release();
                        Volatile.Write(ref monitor, data.Code);
                        return;
                    }
                    // Only these input kinds are allowed from the viewer. Anything else throws.
                    if (data.Kind is not ("move" or "button" or "wheel" or "key" or "release")) throw new InvalidDataException("Comando não permitido.");
                    // Input tagged for a monitor other than the captured one is dropped. Negative
                    // Monitor values skip this check and apply to the current monitor.
                    if (data.Monitor >= 0 && data.Monitor != Volatile.Read(ref monitor)) return;
                    // An InvalidOperationException from Apply is shown as status, and the session
                    // continues.
                    try { Desktop.Apply(data, Volatile.Read(ref monitor)); }
                    catch (InvalidOperationException ex) { UI(() => StatusText.Text = ex.Message); }
                }
                else
                {
                    // The viewer side accepts only frames and monitor lists. A null monitor list
                    // becomes an empty array.
                    if (data.Kind is "frame" or "frame-region") { UI(() => viewer?.QueueFrame(data)); return; }
                    if (data.Kind == "monitors") { UI(() => viewer?.SetMonitors(JsonSerializer.Deserialize<MonitorInfo[]>(data.Data, Protocol.Json) ?? [])); return; }
                    throw new InvalidDataException("Dados não permitidos.");
                }
            };
            // The password display is refreshed for the new peer before the connection attempt.
            RefreshAccessPassword();
            StatusText.Text = "Conectando ao servidor seguro…";
            await current.ConnectAsync(uri);
            // The backoff resets only after ConnectAsync succeeds. Authentication runs after that,
            // and a failure in it still leaves the peer connected.
            retryPolicy.Reset();
            ConnectionLamp.Fill = System.Windows.Media.Brushes.ForestGreen;
            store.Audit("server_connected");
            await automaticAuthentication.EnsureAsync(current);
            StatusText.Text = store.IsAutomaticDeviceAccount(current.Account) ? "Disponível · acesso por ID e senha, sem login pessoal" : "Conectado · " + current.Account.Email;
        }
        catch (System.Net.WebSockets.WebSocketException)
        { StatusText.Text = "Servidor indisponível ou certificado recusado. Confira endereço, rede e fingerprint TLS e tente conectar novamente."; }
        catch (UriFormatException)
        { StatusText.Text = "Endereço inválido. Use wss://seu-servidor:porta/remote."; }
        catch (OperationCanceledException)
        { StatusText.Text = "Tempo de conexão esgotado. Confira o servidor e tente novamente."; }
        catch (Exception ex) { StatusText.Text = "Não foi possível conectar: " + ex.Message; }
        finally
        {
            // `peer?.Connected` is checked rather than the exception, because an authentication
            // failure can follow a successful connect.
            connecting = false;
            if (peer?.Connected != true)
            {
                ConnectionLamp.Fill = System.Windows.Media.Brushes.Firebrick;
                nextRetry = DateTime.UtcNow + retryPolicy.NextDelay();
            }
        }
    }

    private void RemoteSettings_Click(object sender, RoutedEventArgs e)
    {
        // The settings window receives a getter, so it sees whichever peer is current later. It
        // can also call ConnectServer to reconnect.
        new RemoteSettingsWindow(store, () => peer, ConnectServer) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Called from the Started event on the UI thread.
    /// </summary>
    private void StartSession(RemotePeer current)
    {
        ConsentPanel.Visibility = Visibility.Collapsed; ActivePanel.Visibility = Visibility.Visible;
        ConnectButton.IsEnabled = false;
        store.Audit(current.IsHost ? "host_started" : "technician_started");
        SessionActions.Visibility = Visibility.Visible;
        PermanentButton.Visibility = current.IsHost ? Visibility.Visible : Visibility.Collapsed;
        if (current.IsHost)
        {
            // The banner may already exist from the pre-authorized consent path; only one is kept.
            if (banner is null) { banner = new SessionBanner(() => Stop_Click(this, new())); banner.Show(); }
            // The capture starts on the primary monitor. Single throws unless exactly one monitor
            // is marked primary.
            monitor = Desktop.Monitors().Single(m => m.Primary).Index;
            // The capture loop is started without awaiting; its own catch blocks report failures.
            capture = new(); _ = CaptureLoop(current, capture.Token);
        }
        else
        {
            // The password typed in ConnectClient is stored only when its server and ID still
            // match this session. This prevents keeping a password for a different target or
            // server.
            if (pendingClientPassword is { } saved && saved.Server == store.Server && saved.Id == current.RemoteDeviceId)
                try { store.SaveClientPassword(saved.Id, saved.Password); }
                catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception) { StatusText.Text = "Conectado, mas não foi possível lembrar a senha: " + ex.Message; }
            pendingClientPassword = null;
            store.RecordClient(current.RemoteDeviceId);
            viewer = new(current, () => SendFile_Click(this, new()), () => CreateClientShortcut(current.RemoteDeviceId));
            viewer.Show();
        }
    }

    private async Task CaptureLoop(RemotePeer current, CancellationToken ct)
    {
        try
        {
            // Each session gets a fresh pacer, stored in framePacer so incoming frame-ack data
            // reaches it.
            var pacer = framePacer = new();
            await DesktopFrameStream.RunAsync(current, pacer, () => Volatile.Read(ref monitor), ct);
            // If the stream stops on its own while the session is active, the session is ended.
            // Cancellation from EndSession ends silently.
            if (!ct.IsCancellationRequested && current.Active) await current.EndAsync("");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { UI(() => StatusText.Text = "Captura interrompida: " + ex.Message); try { await current.EndAsync(""); } catch (Exception) { } }
    }

    private void EndSession()
    {
        pendingClientPassword = null;
        // Capture is cancelled before Desktop.Release, so the loop stops feeding frames as input
        // state is released.
        capture?.Cancel(); Desktop.Release();
        if (viewer is not null) { viewer.SessionEnded(); viewer = null; }
        banner?.Close(); banner = null; Topmost = false;
        ActivePanel.Visibility = ConsentPanel.Visibility = Visibility.Collapsed;
        SessionActions.Visibility = Visibility.Collapsed;
        // The refresh shows whatever password the peer now holds.
        RefreshAccessPassword();
        ConnectButton.IsEnabled = true;
        store.Audit("session_ended");
    }

    private async void Server_Click(object sender, RoutedEventArgs e) { await ConnectServer(); }
    private async void Request_Click(object sender, RoutedEventArgs e) { await ConnectClient(TargetId.Text); }

    /// <summary>
    /// `expectedServer` comes from shortcuts or startup arguments. When it is empty, the server
    /// check is skipped.
    /// </summary>
    internal async Task ConnectClient(string target, string expectedServer = "")
    {
        try
        {
            if (expectedServer != "" && !expectedServer.Equals(store.Server, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Este atalho pertence a outro servidor. Selecione o servidor correspondente nas configurações.");
            if (peer?.Connected != true) throw new InvalidOperationException("Conecte ao servidor primeiro.");
            // Only ASCII digits are kept: "123 456-789 012" becomes "123456789012". The result
            // must be 12 digits and must differ from this device's own ID.
            target = new string(target.Where(char.IsAsciiDigit).ToArray());
            if (target.Length != 12 || target == peer.Id) throw new InvalidOperationException("Informe o ID de 12 dígitos do outro computador.");
            if (peer.Active) throw new InvalidOperationException("Encerre a sessão atual antes de conectar a outro cliente.");
            TargetId.Text = target;
            var dialog = new ConnectionAccessWindow(target, store) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            await automaticAuthentication.EnsureAsync(peer);
            pendingClientPassword = null;
            // The dialog chooses one of two paths: ask the remote user to consent, or connect with
            // a password.
            if (dialog.RequestLocalConsent) await peer.RequestConsentAsync(target);
            else
            {
                // A remembered password is held pending until StartSession confirms the
                // connection. Choosing not to remember erases any stored password for this target.
                if (dialog.RememberPassword) pendingClientPassword = (target, dialog.AccessPassword, store.Server);
                else store.ForgetClientPassword(target);
                // If the request fails, the pending password is dropped so it is never saved.
                try { await peer.RequestAsync(target, dialog.AccessPassword, false, false); }
                catch { pendingClientPassword = null; throw; }
            }
            StatusText.Text = dialog.RequestLocalConsent ? "Aguardando o cliente clicar em Permitir acesso…" : "Conectando com a senha informada…";
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void RecentClients_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Server history is merged in only for entries from other devices, under this
            // account's email, with a completed or authorized result. An entry is recorded only
            // when no local record for that device is at or after its start time.
            if (peer?.Account is not null)
                foreach (var remote in (await peer.CommandAsync<List<HistoryInfo>>("history", null)).Where(h => h.DeviceId != peer.Id && h.UserEmail == peer.Account.Email && h.Result is "completed" or "authorized"))
                    if (DateTimeOffset.TryParse(remote.Started, out var time) && !store.RecentClients().Any(c => c.Id == remote.DeviceId && c.LastConnected >= time))
                        store.RecordClient(remote.DeviceId, lastConnected: time);
        }
        catch (Exception ex) { StatusText.Text = "Histórico local disponível; não foi possível consultar o servidor: " + ex.Message; }
        // The window opens even when the server query failed. A chosen client starts ConnectClient
        // unawaited, and errors appear in the status text.
        new RecentClientsWindow(store, id => { TargetId.Text = id; _ = ConnectClient(id); }) { Owner = this }.ShowDialog();
    }

    private void CreateClientShortcut(string id)
    {
        // The viewer owns the dialogs while it is visible, so they appear over it.
        Window owner = viewer is { IsVisible: true } ? viewer : this;
        try
        {
            // First throws when the ID is not in the recent list, and the catch shows that
            // message.
            var entry = store.RecentClients().First(c => c.Id == id);
            var dialog = new SaveFileDialog { Title = "Criar atalho do cliente", Filter = "Atalho do Windows (*.lnk)|*.lnk", FileName = "Zalvivio - " + id + ".lnk", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
            if (dialog.ShowDialog(owner) == true)
            {
                ClientShortcuts.Create(dialog.FileName, entry, store);
                MessageBox.Show(owner, "Atalho criado. Ao abrir, informe a senha ou solicite aceite ao cliente.", "Zalvivio Remote");
            }
        }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Criar atalho"); }
    }

    private async void Approve_Click(object sender, RoutedEventArgs e)
    {
        // The checkboxes map directly to the approved permissions. The audit entry is written only
        // after approval succeeds.
        try { if (peer is not null) { await peer.ApproveAsync(new(AllowControl.IsChecked == true, AllowFiles.IsChecked == true)); store.Audit("consent_granted"); } }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void Account_Click(object sender, RoutedEventArgs e)
    {
        // A missing or completed Completion means there is no live server connection.
        if (peer?.Completion is null or { IsCompleted: true })
        {
            StatusText.Text = "Conecte ao servidor seguro em Configuração do servidor antes de entrar na conta.";
            return;
        }
        new AccountsWindow(peer, store, (id, permanent) =>
        {
            TargetId.Text = id;
            // Permanent entries connect immediately. Others only fill in the ID and wait for the
            // Connect button.
            if (permanent) _ = ConnectPermanent(id);
            else { Activate(); StatusText.Text = "Clique em Conectar para informar a senha ou solicitar aceite."; }
        }) { Owner = this }.ShowDialog();
    }

    private async Task ConnectPermanent(string id)
    {
        try
        {
            if (peer?.Account is null) throw new InvalidOperationException("Entre na sua conta individual.");
            // The stored outgoing grant is looked up by account, target and current server.
            var permission = store.Outgoing(peer.Account.Id, id, store.Server) ?? throw new InvalidOperationException("Primeiro conclua uma sessão assistida e autorize o acesso permanente no computador atendido.");
            // The grant's secret is sent as the password, with `true` where the password path
            // passes `false`.
            await peer.RequestAsync(id, permission.Secret, true, false);
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void Permanent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (peer is not { Active: true, IsHost: true, Account: not null }) throw new InvalidOperationException("O proprietário deve entrar na conta antes de iniciar a sessão assistida e vincular este computador.");
            // The peer, session and requester are captured before the prompt and the server round
            // trip, so a session that changes during them can be detected.
            var pairingPeer = peer; var pairingSession = peer.SessionId; var requesterId = peer.RemoteDeviceId;
            if (MessageBox.Show(this, $"Autorizar {peer.RemoteUserEmail}, no dispositivo {peer.RemoteDeviceId}, a acessar este computador sem pedir aceite a cada sessão?\n\nA sessão continuará visível e poderá ser encerrada e revogada localmente. As permissões serão as mesmas desta sessão.", "Ativar acesso permanente", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            var permissions = peer.Permissions;
            var userId = await peer.CommandAsync<string>("grant", new GrantRequest(peer.Id, peer.RemoteUserEmail, peer.RemoteDeviceId, permissions.Control, permissions.Files, true));
            // If the session ended or was replaced while the "grant" command ran, nothing is saved
            // or sent.
            if (peer != pairingPeer || !peer.Active || peer.SessionId != pairingSession) throw new InvalidOperationException("A sessão foi encerrada antes de concluir o pareamento. Refaça a autorização em uma sessão assistida.");
            // A new random secret is generated for this grant. The receiving side checks it at the
            // permanent-grant data handler, including its 32-character length.
            var grant = new PermanentAccess(peer.Id, userId, requesterId, Protocol.Password(), permissions.Control, permissions.Files, store.Server, "");
            // The grant is saved locally with `true`, and the receiver saves its copy with
            // `false`.
            store.SavePermanent(grant, true);
            await peer.SendDataAsync(new SessionData("permanent-grant", JsonSerializer.Serialize(grant, Protocol.Json)));
            store.Audit("permanent_enabled", peer.RemoteDeviceId);
            StatusText.Text = "Autorização permanente enviada por esta sessão criptografada. Confirme o recebimento no outro computador.";
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private async void SendFile_Click(object sender, RoutedEventArgs e)
    {
        if (peer is null || transfer is null) return;
        // At most one transfer window is opened per peer. An existing one is brought forward
        // instead.
        if (Application.Current.Windows.OfType<FileTransferWindow>().FirstOrDefault(w => w.Channel == peer) is { } existing)
        {
            existing.Activate();
            return;
        }
        Window owner = viewer is { IsVisible: true } ? viewer : this;
        new FileTransferWindow(peer, transfer) { Owner = owner }.Show();
        await Task.CompletedTask;
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        // The normal teardown comes from the Ended event. If EndAsync throws, the UI is torn down
        // here directly.
        try { if (peer is not null) await peer.EndAsync(""); }
        catch (Exception ex) { EndSession(); StatusText.Text = ex.Message; }
    }

    /// <summary>
    /// The grouping spaces from FormatId are removed before copying.
    /// </summary>
    private void Copy_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(IdText.Text.Replace(" ", ""));

    private void CopyPassword_Click(object sender, RoutedEventArgs e)
    {
        if (peer is null) return;
        var secret = peer.TemporaryPassword;
        Clipboard.SetText(secret);
        // The clear runs unawaited and does not block the click.
        _ = ClearClipboard(secret);
    }

    private async Task ClearClipboard(string secret)
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        // The clipboard is cleared after 30 seconds only if it still holds this exact secret. A
        // COMException, which the clipboard can raise, is ignored.
        if (!closing) UI(() => { try { if (Clipboard.ContainsText() && Clipboard.GetText() == secret) Clipboard.Clear(); } catch (COMException) { } });
    }

    private void RefreshAccessPassword()
    {
        // Incrementing the counter invalidates any pending hide timer started by
        // ShowPassword_Click.
        revealSequence++;
        PasswordReveal.Clear();
        PasswordReveal.Visibility = Visibility.Collapsed;
        LocalPassword.Password = peer?.TemporaryPassword ?? "";
        AccessPasswordHint.Text = peer?.HasCustomAccessPassword == true
            ? "Senha escolhida · salva protegida neste usuário Windows"
            : "Aleatória · 12 caracteres · muda ao encerrar a sessão";
        // The flag makes DirectAccess_Changed ignore the programmatic IsChecked change below.
        refreshingPassword = true;
        try
        {
            DirectPasswordAccess.IsChecked = store.DirectPasswordAccess;
            DirectPasswordAccess.IsEnabled = peer?.HasCustomAccessPassword == true;
        }
        finally { refreshingPassword = false; }
    }

    private async void DirectAccess_Changed(object sender, RoutedEventArgs e)
    {
        if (refreshingPassword) return;
        try
        {
            var enabled = DirectPasswordAccess.IsChecked == true;
            if (enabled)
            {
                // Enabling requires a custom password and no active session. Declining the prompt
                // calls Refresh, which resets the checkbox to the stored value.
                if (peer?.HasCustomAccessPassword != true || peer.Active) throw new InvalidOperationException("Defina uma senha e encerre a sessão antes de ativar esta opção.");
                if (MessageBox.Show(this, "Quem tiver a senha de acesso poderá conectar sem um novo clique em Permitir, com identificação automática do dispositivo e sem login pessoal. As permissões do servidor continuam valendo. A sessão ficará visível e poderá ser encerrada aqui. Autorizar neste computador?", "Autorizar acesso com senha", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                { RefreshAccessPassword(); return; }
            }
            store.SetDirectPasswordAccess(enabled);
            store.Audit(enabled ? "password_access_enabled" : "password_access_disabled");
            // Disabling ends any active session, so it cannot continue under the old setting.
            if (!enabled && peer?.Active == true) await peer.EndAsync("");
            StatusText.Text = enabled ? "Acesso com senha autorizado neste computador, sem nova confirmação. Sessões continuam visíveis." : "Cada acesso voltará a exigir Permitir acesso.";
        }
        catch (Exception ex) { StatusText.Text = ex.Message; RefreshAccessPassword(); }
    }

    private async void ShowPassword_Click(object sender, RoutedEventArgs e)
    {
        // A second click hides the password again.
        if (PasswordReveal.Visibility == Visibility.Visible) { RefreshAccessPassword(); return; }
        if (peer is null) return;
        var sequence = ++revealSequence;
        PasswordReveal.Text = peer.TemporaryPassword;
        PasswordReveal.Visibility = Visibility.Visible;
        await Task.Delay(TimeSpan.FromSeconds(20));
        // The password is hidden after 20 seconds only if no newer reveal or refresh happened. For
        // example, reveal at t=0 (seq 1), hide at t=5 (seq 2), reveal at t=10 (seq 3): the first
        // delay ends at t=20, sees 1≠3 and leaves the password visible until t=30.
        if (!closing && sequence == revealSequence) RefreshAccessPassword();
    }

    private void SetPassword_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (peer?.Connected != true) throw new InvalidOperationException("Conecte ao servidor primeiro.");
            if (peer.Active) throw new InvalidOperationException("Encerre a sessão antes de definir a senha.");
            var dialog = new AccessPasswordWindow { Owner = this };
            if (dialog.ShowDialog() != true) return;
            // The password is applied to the live peer and persisted, so the next connection
            // restores it.
            peer.SetAccessPassword(dialog.SelectedPassword!);
            store.SaveAccessPassword(dialog.SelectedPassword!);
            RefreshAccessPassword();
            StatusText.Text = "Senha salva protegida. O acesso assistido continua exigindo Permitir acesso.";
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    private void Rotate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (peer is null) return;
            peer.RotatePassword();
            // The saved custom password is cleared, so the next connection does not reinstate it.
            store.ClearAccessPassword();
            RefreshAccessPassword();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }
}
