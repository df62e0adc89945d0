using System.Windows; using System.Windows.Controls; using Zalvivio.Remote.Core; using Zalvivio.Remote.ServicePlatform; namespace Zalvivio.Remote.Windows; public sealed class ServiceAgentWindow:Window { private readonly TextBlock status=new(){Text="Conectando ao serviço Windows...",TextWrapping=System.Windows.TextWrapping.Wrap},id=new(),request=new(); private readonly PasswordBox temporary=new(),password=new(); private readonly TextBox email=new(); private readonly CheckBox control=new(){Content="Permitir mouse e teclado",IsChecked=true},files=new(){Content="Permitir oferecer arquivos com aceite individual"}; private readonly StackPanel consent=new(){Visibility=System.Windows.Visibility.Collapsed}; private readonly System.Windows.Threading.DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(3)}; private ServicePipeClient? client; private FileTransfer? transfer; private FramePacer? framePacer; private SessionBanner? banner; private CancellationTokenSource? capture; private bool busy,closing; private int monitor; private readonly Func<Task<ServicePipeClient>> connect;
internal bool FrameAcknowledgementsActive=>framePacer?.Supported==true;
public ServiceAgentWindow():this(()=>ServicePipeClient.Connect()){}
internal ServiceAgentWindow(Func<Task<ServicePipeClient>> connect) { this.connect=connect; Title="Zalvivio Remote · Agente da sessão Windows"; Width=650; Height=700; MinWidth=560; MinHeight=550;
  var root=new StackPanel{Margin=new Thickness(24)}; Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  root.Children.Add(new TextBlock{Text="Zalvivio Remote Service",FontSize=24,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,16)}); root.Children.Add(status); root.Children.Add(new TextBlock{Text="ID do serviço neste computador",Margin=new Thickness(0,18,0,8)}); id.FontSize=26; root.Children.Add(id); root.Children.Add(new TextBlock{Text="Senha temporária do serviço",Margin=new Thickness(0,14,0,8)}); temporary.IsEnabled=false; root.Children.Add(temporary);
  Buttons(root,("Copiar ID",()=>{Clipboard.SetText(client?.Snapshot?.DeviceId??"" );return Task.CompletedTask;}),("Copiar senha",()=>{var secret=client?.Snapshot?.TemporaryPassword??""; Clipboard.SetText(secret);_=ClearClipboard(secret);return Task.CompletedTask;}));
  root.Children.Add(consent); consent.Children.Add(request); consent.Children.Add(control); consent.Children.Add(files); Buttons(consent,("Permitir",async()=>{await Need().Request<string>("approve",new PermissionSet(control.IsChecked==true,files.IsChecked==true));consent.Visibility=System.Windows.Visibility.Collapsed;}),("Recusar",async()=>await Need().Request<string>("end")));
  Buttons(root,("Encerrar sessão",async()=>await Need().Request<string>("end")),("Enviar arquivo",SendFile),("Desativar permanente",async()=>await Need().Request<ServiceSnapshot>("revoke")));
  // The password box is cleared only after the request succeeds, so a failed attempt can be
  // retried without typing it again.
  root.Children.Add(new TextBlock{Text="Vincular o serviço à sua conta (antes de iniciar a sessão assistida)",TextWrapping=System.Windows.TextWrapping.Wrap,Margin=new Thickness(0,14,0,8)}); root.Children.Add(new TextBlock{Text="E-mail do proprietário"}); root.Children.Add(email); root.Children.Add(new TextBlock{Text="Senha individual · repetir para ativar acesso permanente",TextWrapping=System.Windows.TextWrapping.Wrap}); root.Children.Add(password); Buttons(root,("Entrar e vincular ID do serviço",async()=>{await Need().Request<ServiceSnapshot>("login-claim",new ServiceLogin(email.Text,password.Password,Environment.MachineName+" · serviço"));password.Clear();}),("Autorizar acesso permanente",async()=>{if(MessageBox.Show(this,"Autorizar a conta e o dispositivo da sessão atual a acessar este serviço sem novo aceite? Confirme com a senha individual do proprietário. A sessão permanecerá visível e revogável.","Ativar permanente no serviço",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes){await Need().Request<ServiceSnapshot>("grant-permanent",password.Password);password.Clear();}}));
  // The first Closing is cancelled so the pipe can be disposed asynchronously, and the second
  // Close passes straight through because closing is already set.
  root.Children.Add(new TextBlock{Text="Fechar este agente encerra a sessão remota. O serviço mantém o registro, mas não captura/controla sem um agente disponível. Não há controle da tela de login ou UAC.",TextWrapping=System.Windows.TextWrapping.Wrap,Margin=new Thickness(0,14,0,0)}); Loaded+=async(_,_)=>{timer.Start();await Tick();}; timer.Tick+=async(_,_)=>await Tick(); Closing+=async(_,e)=>{if(closing)return;e.Cancel=true;closing=true;timer.Stop();EndVisible();transfer?.Dispose();if(client!=null) await client.DisposeAsync();await Task.Yield();Close();}; }
/// <summary>
/// Captures the new client as self so that late events from a replaced or disposed connection are
/// ignored by the client==self checks below.
/// </summary>
private ServicePipeClient Need()=>client??throw new InvalidOperationException("Serviço indisponível."); private void UI(Action action){if(!closing)Dispatcher.BeginInvoke(action);} private async Task Tick() { if(busy||closing)return; busy=true; try { if(client==null) { var self=await connect(); client=self; self.Changed+=snapshot=>UI(()=>{if(client==self)ShowState(snapshot);});
self.Consent+=text=>UI(()=>{request.Text="Solicitação de acesso: "+text;consent.Visibility=System.Windows.Visibility.Visible;Show();WindowState=WindowState.Normal;Activate();});
self.Started+=()=>UI(async()=>await StartVisible(self));
self.Ended+=()=>UI(EndVisible);
// Only clears state if this connection is still current, since Tick may already have swapped in a
// new client after a failure.
self.Disconnected+=()=>UI(async()=>{if(client==self){client=null;transfer?.Dispose();transfer=null;await self.DisposeAsync();}});
// Runs off the dispatcher on the pipe's thread, so it reads and writes the selected monitor
// through Volatile. Frame acks and file messages are consumed before the interactive-desktop
// check, so they still flow when input cannot be applied.
self.Data+=data=>{if(data.Kind=="frame-ack"){framePacer?.Acknowledge(data.Code,data.Down,data.X,data.Y);return;}if(data.Kind.StartsWith("file-",StringComparison.Ordinal))return;if(!Desktop.InteractiveDesktopAvailable())return;if(data.Kind=="monitor-select"){if(!Desktop.Monitors().Any(m=>m.Index==data.Code))throw new InvalidDataException();Desktop.Release();Volatile.Write(ref monitor,data.Code);return;}if(data.Monitor>=0&&data.Monitor!=Volatile.Read(ref monitor))return;Desktop.Apply(data,Volatile.Read(ref monitor));};
// Takes the transfer at the moment the offer arrives, and ignores the offer if the connection was
// dropped or is inactive. Cancelling the save dialog rejects the offer.
transfer=new FileTransfer(self);transfer.Status+=text=>UI(()=>status.Text=text);transfer.Offered+=offer=>UI(async()=>{var current=transfer;if(current==null||!self.Active)return;try{if(MessageBox.Show(this,$"Receber {offer.Name} ({offer.Size:N0} bytes)?","Arquivo recebido",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes){await current.RejectAsync(offer.Id);return;}var save=new Microsoft.Win32.SaveFileDialog{FileName=offer.Name,OverwritePrompt=true};if(save.ShowDialog(this)==true)await current.AcceptAsync(offer.Id,save.FileName);else await current.RejectAsync(offer.Id);}catch(Exception exception){status.Text=exception.Message;}});
await self.Request<ServiceSnapshot>("attach"); }
// Any failure drops the client so the next tick reconnects from scratch, and EndVisible stops
// capture and input left over from the lost session.
ShowState(await client.Request<ServiceSnapshot>("heartbeat",Desktop.InteractiveDesktopAvailable())); } catch(Exception exception){status.Text="Agente indisponível: "+exception.Message;if(client!=null){var failed=client;client=null;transfer?.Dispose();transfer=null;await failed.DisposeAsync();}EndVisible();} finally{busy=false;} }
private void ShowState(ServiceSnapshot state){id.Text=state.DeviceId;temporary.Password=state.TemporaryPassword;var connection=state.Connection=="connected"?"Conectado":state.Connection=="reconnecting"?"Reconectando":"Indisponível";status.Text=$"Servidor: {state.Server}\nConexão: {connection} · Permanente: {(state.PermanentEnabled?"ativado":"desativado")} · Transporte: {state.Transport}";status.Foreground=state.Connection=="connected"?System.Windows.Media.Brushes.ForestGreen:state.Connection=="reconnecting"?System.Windows.Media.Brushes.DarkGoldenrod:System.Windows.Media.Brushes.Firebrick;}
/// <summary>
/// EndVisible runs first so a repeated start never leaves a second banner or capture running.
/// </summary>
private async Task StartVisible(ServicePipeClient current) { EndVisible(); consent.Visibility=System.Windows.Visibility.Collapsed; banner=new SessionBanner(async()=>{ try{await current.Request<string>("end");}catch(Exception){EndVisible();} });banner.Show(); await Dispatcher.Yield();
  // If there is no interactive desktop, the service is told through the heartbeat, and the session
  // is torn down instead of capturing.
  try{ if(!Desktop.InteractiveDesktopAvailable()){await current.Request<ServiceSnapshot>("heartbeat",false);EndVisible();return;} await current.Request<string>("visible");monitor=Desktop.Monitors().Single(m=>m.Primary).Index;capture=new CancellationTokenSource();_=Capture(current,capture.Token); }catch(Exception exception){status.Text=exception.Message;EndVisible();} }
/// <summary>
/// The session id is remembered so a capture that ends on its own only asks to end the session it
/// started, not a newer one.
/// </summary>
private async Task Capture(ServicePipeClient current,CancellationToken ct) { var session=current.SessionId; try{var pacer=new FramePacer();framePacer=pacer;await DesktopFrameStream.RunAsync(current,pacer,()=>Volatile.Read(ref monitor),ct);if(!ct.IsCancellationRequested&&current.Active&&current.SessionId==session)await current.Request<string>("end");}catch(OperationCanceledException){} catch(Exception exception){UI(()=>status.Text="Captura encerrada: "+exception.Message);try{if(current.SessionId==session)await current.Request<string>("end");}catch(Exception){}} }
/// <summary>
/// Clears the clipboard after thirty seconds only if it still holds the copied password, so later
/// text the user copied is kept. COMException is ignored because another process may hold the
/// clipboard.
/// </summary>
private void EndVisible() {capture?.Cancel();Desktop.Release();banner?.Close();banner=null;consent.Visibility=System.Windows.Visibility.Collapsed;} private async Task ClearClipboard(string secret){await Task.Delay(TimeSpan.FromSeconds(30));UI(()=>{try{if(Clipboard.ContainsText()&&Clipboard.GetText()==secret)Clipboard.Clear();}catch(System.Runtime.InteropServices.COMException){}});}
/// <summary>
/// Reuses an open transfer window for this channel instead of opening a second one.
/// </summary>
private async Task SendFile() { if(transfer==null)throw new InvalidOperationException("Sem sessão."); var channel=Need();var existing=Application.Current.Windows.OfType<FileTransferWindow>().FirstOrDefault(w=>w.Channel==channel);if(existing!=null)existing.Activate();else new FileTransferWindow(channel,transfer){Owner=this}.Show();await Task.CompletedTask; }
/// <summary>
/// Each button reports its exception in the status line instead of letting it escape the async
/// click handler.
/// </summary>
private void Buttons(Panel panel,params (string Label,Func<Task> Action)[] actions){var row=new WrapPanel{Margin=new Thickness(0,12,0,4)};panel.Children.Add(row);foreach(var action in actions){var button=new System.Windows.Controls.Button{Content=action.Label,Margin=new Thickness(0,0,8,8)};row.Children.Add(button);button.Click+=async(_,_)=>{try{await action.Action();}catch(Exception exception){status.Text=exception.Message;}};}}
}
