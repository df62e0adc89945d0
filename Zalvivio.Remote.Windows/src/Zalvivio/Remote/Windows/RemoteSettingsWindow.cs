/*
 * A WPF window shows the state of the in-app remote peer and of the Windows service, and lets the
 * user send a server address and TLS pin to the service. Refresh builds the whole status text: it
 * reads the peer through the supplied delegate, then opens a new pipe connection to read the
 * service snapshot. Most button actions call Refresh when they finish. Any exception from an
 * action replaces the text of the same details block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zalvivio.Remote.ServicePlatform;
namespace Zalvivio.Remote.Windows;
public sealed class RemoteSettingsWindow:Window{
 /// <summary>
 /// Holds both the status and any error message, and Refresh overwrites it completely.
 /// </summary>
 readonly TextBlock details=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,18)};
 /// <summary>
 /// peer is read again on every Refresh and may return null.
 /// </summary>
 readonly System.Windows.Controls.TextBox server,pin;readonly LocalStore store;readonly Func<Core.RemotePeer?> peer;readonly Func<Task> reconnect;
 public RemoteSettingsWindow(LocalStore store,Func<Core.RemotePeer?> peer,Func<Task> reconnect){this.store=store;this.peer=peer;this.reconnect=reconnect;Title="Configurações de acesso remoto";Width=760;Height=680;
  var root=new StackPanel{Margin=new Thickness(24)};Content=new ScrollViewer{Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  root.Children.Add(new TextBlock{Text="CONFIGURAÇÕES DE ACESSO REMOTO",FontSize=20,FontWeight=FontWeights.SemiBold});root.Children.Add(details);
  // Edits to these boxes are never written back to the store; only the apply button sends them,
  // trimmed, to the service.
  root.Children.Add(new TextBlock{Text="Servidor do serviço (WSS /remote)"});server=new System.Windows.Controls.TextBox{Text=store.Server,Margin=new Thickness(0,8,0,14)};root.Children.Add(server);
  root.Children.Add(new TextBlock{Text="Fingerprint TLS opcional, obtido com o administrador"});pin=new System.Windows.Controls.TextBox{Text=store.CertificatePin,Margin=new Thickness(0,8,0,14)};root.Children.Add(pin);
  Buttons(root,("Verificar conexão com o servidor",async()=>{await reconnect();await Refresh();}),("Atualizar status",Refresh));
  Buttons(root,("Instalar serviço",()=>{ServiceSetupLauncher.Install(false);return Task.CompletedTask;}),("Abrir agente da sessão",()=>{ServiceSetupLauncher.OpenAgent();return Task.CompletedTask;}));
  // The configure reply snapshot is discarded; Refresh reconnects to read the updated state.
  Buttons(root,("Aplicar servidor ao serviço",async()=>{await using var client=await ServicePipeClient.Connect();await client.Request<ServiceSnapshot>("configure",new ServiceConfiguration("",server.Text.Trim(),pin.Text.Trim()));await Refresh();}),
    ("Desativar acesso permanente",async()=>{store.RevokeLocal();await(peer()?.EndAsync()??Task.CompletedTask);try{await using var client=await ServicePipeClient.Connect();await client.Request<ServiceSnapshot>("revoke");}catch(InvalidOperationException){}await Refresh();}));
  // A missing uninstaller throws, and the button handler shows the message; the runas verb needs
  // UseShellExecute to request elevation.
  Buttons(root,("Desinstalar serviço (administrador)",()=>{var uninstaller=Path.Combine(ServiceNames.InstallRoot,"unins000.exe");if(!File.Exists(uninstaller))throw new InvalidOperationException("Desinstalador do serviço não encontrado.");System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uninstaller){UseShellExecute=true,Verb="runas"});return Task.CompletedTask;}));
  root.Children.Add(new TextBlock{Text="Transporte disponível: relay próprio WSS, com conteúdo E2EE. P2P/ICE ainda pendente. O serviço mantém registro antes do login, mas esta versão não captura nem controla Winlogon/UAC. A sessão interativa precisa de agente visível e disponível. Alterar o endereço do servidor do serviço revoga os pareamentos anteriores.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,16,0,0)});
  Loaded+=async(_,_)=>await Refresh();}
 async Task Refresh(){
  var current=peer();var text=$"Aplicativo: {(current?.Connected==true?"Conectado":"Indisponível / reconectando")}\nServidor configurado: {store.Server}\nID portátil: {current?.Id}\n";
  // Any failure here only appends the message, so Refresh does not throw from the service part.
  try{await using var client=await ServicePipeClient.Connect();var snapshot=client.Snapshot;text+=$"Serviço Windows: em execução\nID do serviço: {snapshot.DeviceId}\nServidor do serviço: {snapshot.Server}\nConexão do serviço: {snapshot.Connection}\nAgente interativo: {(snapshot.AgentReady?"disponível":"indisponível")}\nAcesso permanente do serviço: {(snapshot.PermanentEnabled?"ativado":"desativado")}\nAutorizados:\n{string.Join("\n",snapshot.AuthorizedUsers)}";}catch(Exception ex){text+="Serviço Windows: não disponível. "+ex.Message;}
  details.Text=text;}
 /// <summary>
 /// Each call adds one wrapping row of buttons.
 /// </summary>
 void Buttons(System.Windows.Controls.Panel panel,params(string Label,Func<Task> Action)[] actions){var row=new WrapPanel();panel.Children.Add(row);foreach(var(label,action)in actions){var button=new System.Windows.Controls.Button{Content=label,Margin=new Thickness(0,0,8,10)};row.Children.Add(button);button.Click+=async(_,_)=>{try{await action();}catch(Exception ex){details.Text=ex.Message;}};}} }
