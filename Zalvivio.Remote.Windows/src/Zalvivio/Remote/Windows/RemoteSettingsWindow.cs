using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zalvivio.Remote.ServicePlatform;
namespace Zalvivio.Remote.Windows;
/// <summary>
/// Settings window for the relay server, TLS pin and background service. Every button reports its
/// failure in the status text instead of throwing to the dispatcher.
/// </summary>
public sealed class RemoteSettingsWindow:Window{
 readonly TextBlock details=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,18)};
 readonly System.Windows.Controls.TextBox server,pin;readonly LocalStore store;readonly Func<Core.RemotePeer?> peer;readonly Func<Task> reconnect;
 public RemoteSettingsWindow(LocalStore store,Func<Core.RemotePeer?> peer,Func<Task> reconnect){this.store=store;this.peer=peer;this.reconnect=reconnect;Title="Configurações de acesso remoto";Width=760;Height=680;
  var s=new StackPanel{Margin=new Thickness(24)};Content=new ScrollViewer{Content=s,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  s.Children.Add(new TextBlock{Text="CONFIGURAÇÕES DE ACESSO REMOTO",FontSize=20,FontWeight=FontWeights.SemiBold});s.Children.Add(details);
  s.Children.Add(new TextBlock{Text="Servidor do serviço (WSS /remote)"});server=new System.Windows.Controls.TextBox{Text=store.Server,Margin=new Thickness(0,8,0,14)};s.Children.Add(server);
  s.Children.Add(new TextBlock{Text="Fingerprint TLS opcional, obtido com o administrador"});pin=new System.Windows.Controls.TextBox{Text=store.CertificatePin,Margin=new Thickness(0,8,0,14)};s.Children.Add(pin);
  // Reconnecting only affects the app's own peer; the service keeps its own server until "Aplicar
  // servidor ao serviço" pushes it.
  Buttons(s,("Verificar conexão com o servidor",async()=>{await reconnect();await Refresh();}),("Atualizar status",Refresh));
  Buttons(s,("Instalar serviço",()=>{ServiceSetupLauncher.Install(false);return Task.CompletedTask;}),("Abrir agente da sessão",()=>{ServiceSetupLauncher.OpenAgent();return Task.CompletedTask;}));
  // Sends the trimmed field values straight to the service with an empty first argument; the local
  // store is not updated here.
  Buttons(s,("Aplicar servidor ao serviço",async()=>{await using var c=await ServicePipeClient.Connect();await c.Request<ServiceSnapshot>("configure",new ServiceConfiguration("",server.Text.Trim(),pin.Text.Trim()));await Refresh();}),
    ("Desativar acesso permanente",async()=>{store.RevokeLocal();await(peer()?.EndAsync()??Task.CompletedTask);try{await using var c=await ServicePipeClient.Connect();await c.Request<ServiceSnapshot>("revoke");}catch(InvalidOperationException){}await Refresh();}));
  // Launches the uninstaller elevated via the shell; a missing file surfaces as a message in the
  // status text.
  Buttons(s,("Desinstalar serviço (administrador)",()=>{var p=Path.Combine(ServiceNames.InstallRoot,"unins000.exe");if(!File.Exists(p))throw new InvalidOperationException("Desinstalador do serviço não encontrado.");System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p){UseShellExecute=true,Verb="runas"});return Task.CompletedTask;}));
  s.Children.Add(new TextBlock{Text="Transporte disponível: relay próprio WSS, com conteúdo E2EE. P2P/ICE ainda pendente. O serviço mantém registro antes do login, mas esta versão não captura nem controla Winlogon/UAC. A sessão interativa precisa de agente visível e disponível. Alterar o endereço do servidor do serviço revoga os pareamentos anteriores.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,0)});
  Loaded+=async(_,_)=>await Refresh();}
 /// <summary>
 /// Rebuilds the whole status text; app status is always shown, service details only when the pipe
 /// connects, otherwise the connection error is appended.
 /// </summary>
 async Task Refresh(){
  var p=peer();var d=$"Aplicativo: {(p?.Connected==true?"Conectado":"Indisponível / reconectando")}\nServidor configurado: {store.Server}\nID portátil: {p?.Id}\n";
  try{await using var c=await ServicePipeClient.Connect();var sv=c.Snapshot;d+=$"Serviço Windows: em execução\nID do serviço: {sv.DeviceId}\nServidor do serviço: {sv.Server}\nConexão do serviço: {sv.Connection}\nAgente interativo: {(sv.AgentReady?"disponível":"indisponível")}\nAcesso permanente do serviço: {(sv.PermanentEnabled?"ativado":"desativado")}\nAutorizados:\n{string.Join("\n",sv.AuthorizedUsers)}";}catch(Exception ex){d+="Serviço Windows: não disponível. "+ex.Message;}
  details.Text=d;}
 /// <summary>
 /// Groups the given actions as buttons in one wrapping row.
 /// </summary>
 void Buttons(System.Windows.Controls.Panel p,params(string n,Func<Task>a)[] actions){var w=new WrapPanel();p.Children.Add(w);foreach(var(n,a)in actions){var b=new System.Windows.Controls.Button{Content=n,Margin=new Thickness(0,0,8,10)};w.Children.Add(b);b.Click+=async(_,_)=>{try{await a();}catch(Exception ex){details.Text=ex.Message;}};}} }
