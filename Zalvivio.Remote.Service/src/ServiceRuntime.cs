/*
 * Runs a background service that keeps a remote-session peer connected to the configured server,
 * listens for local clients on an access-controlled named pipe, and stops active sessions when the
 * interactive agent stops being ready. Run starts the network, pipe and watchdog loops together,
 * and on shutdown disposes the peer, each pipe connection and the machine identity. The network
 * loop and the peer's events publish state snapshots and session notices through Notify. Readiness
 * depends on the agent wire, its ready flag and its heartbeat, which are read under gate.
 */
using System.Collections.Concurrent; using System.IO.Pipes; using System.Runtime.InteropServices; using System.Security.AccessControl; using System.Security.Principal; using System.Text.Json; using Microsoft.Win32.SafeHandles; using Zalvivio.Remote.Core; using Zalvivio.Remote.ServicePlatform;
namespace Zalvivio.Remote.Service;public sealed partial class ServiceRuntime{[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetNamedPipeClientProcessId(SafePipeHandle handle,out uint pid);readonly object gate=new(),auditGate=new();readonly ConcurrentDictionary<PipeWire,byte>connections=new();readonly SemaphoreSlim wake=new(0,1);readonly ReconnectPolicy backoff=new();readonly string root,pipeName;readonly bool console;readonly MachineState state;ServiceConfiguration config;RemotePeer? peer;PipeWire? agent;DateTime heartbeat;bool agentReady,visible;string connection="unavailable";CancellationToken lifetime;
/// <summary>
/// Constructing a SecurityIdentifier from OwnerSid makes a malformed SID fail here, before the
/// machine state is loaded, instead of later when the pipe ACL is built.
/// </summary>
public ServiceRuntime(string root,string pipeName,bool console){this.root=root;this.pipeName=pipeName;this.console=console;config=JsonSerializer.Deserialize<ServiceConfiguration>(File.ReadAllText(Path.Combine(root,"config.json")),Protocol.Json)?? throw new InvalidDataException("Configuração do serviço ausente.");_=new SecurityIdentifier(config.OwnerSid);state=new(root);}
/// <summary>
/// A stale heartbeat is enough to make this false: one from 16 seconds ago fails even when
/// agentReady is set.
/// </summary>
bool Ready{get{lock(gate)return agent!=null&&agentReady&&DateTime.UtcNow-heartbeat<TimeSpan.FromSeconds(15);}}
/// <summary>
/// Peer is read once into a local so that every session field comes from the same instance, even if
/// Network swaps or clears the peer meanwhile.
/// </summary>
ServiceSnapshot Snapshot(){var current=peer;return new(Protocol.DeviceId(state.Identity.ExportSubjectPublicKeyInfo()),config.Server,connection,Ready,state.Enabled,current?.Active??false,current?.SessionId??"",current?.Permissions??new PermissionSet(true,false),current?.TemporaryPassword??"",current?.RemoteUserEmail??"",current?.RemoteDeviceId??"",current?.Account?.Email??"",state.Authorized,"Relay WSS",false);}
/// <summary>
/// Audit calls are serialized so that concurrent appends write whole lines, one JSON object per
/// line.
/// </summary>
void Audit(string name){lock(auditGate)File.AppendAllText(Path.Combine(root,"service-audit.jsonl"),JsonSerializer.Serialize(new{at=DateTimeOffset.UtcNow,action=name})+Environment.NewLine);}
async Task PushState()=>await Notify("state",Snapshot());
/// <summary>
/// Only cancellation caused by ct is swallowed; other errors still pass through the finally cleanup
/// and then propagate.
/// </summary>
public async Task Run(CancellationToken ct){lifetime=ct;Audit("service_started");try{await Task.WhenAll(Network(ct),Pipes(ct),Watchdog(ct));}catch(OperationCanceledException)when(ct.IsCancellationRequested){}finally{if(peer!=null)await peer.DisposeAsync();foreach(var c in connections.Keys)await c.DisposeAsync();state.Identity.Dispose();Audit("service_stopped");}}
/// <summary>
/// Config is captured once per iteration so that the connect call and permanent-access lookups use
/// the same server. Without a server, the loop retries every 5 seconds or sooner when wake is
/// released.
/// </summary>
async Task Network(CancellationToken ct){while(!ct.IsCancellationRequested){var selected=config;if(selected.Server==""){connection="unavailable";await Pause(TimeSpan.FromSeconds(5),ct);continue;}var current=new RemotePeer(state.Identity,$"{Environment.MachineName} · serviço",selected.CertificatePin){CanHostSession=ControlAvailable,ResolvePermanent=(user,device)=>Ready?state.Resolve(user,device,selected.Server):null};peer=current;
// The cancellation registration aborts a connect or session in progress. The backoff resets only
// after a successful connect. The listed exception types are audited and retried, while any other
// type ends Network and, through WhenAll, Run. The peer field is cleared only if it still holds
// this instance.
current.Status+=ShowStatus;current.ConsentRequested+=id=>{_=Notify("consent",$"{current.RemoteUserEmail} · {current.RemoteDeviceId}");};current.Started+=SessionStarted;current.Ended+=SessionEnded;current.Data+=SessionData;try{using var registration=ct.Register(current.AbortConnection);connection="reconnecting";await PushState();await current.ConnectAsync(new Uri(selected.Server));connection="connected";backoff.Reset();Audit("server_connected");await PushState();if(current.Completion!=null)await current.Completion.WaitAsync(ct);}catch(Exception error)when(error is IOException or System.Net.WebSockets.WebSocketException or OperationCanceledException or InvalidOperationException or ArgumentException){Audit("server_connect_failed");}finally{await current.DisposeAsync();if(peer==current)peer=null;}
// Every exit path, including a clean completion, waits a backoff delay before reconnecting.
connection="reconnecting";await PushState();await Pause(backoff.NextDelay(),ct);}}
async Task StartVisible(){await PushState();await Notify("started");}
async Task EndVisible(){await PushState();await Notify("ended");}
/// <summary>
/// The delay is enforced by cancelling a linked token, so its expiry is swallowed here while
/// shutdown cancellation still propagates. A release of wake ends the pause early.
/// </summary>
async Task Pause(TimeSpan delay,CancellationToken ct){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(delay);try{await wake.WaitAsync(timeout.Token);}catch(OperationCanceledException)when(!ct.IsCancellationRequested){}}
async Task Watchdog(CancellationToken ct){while(!ct.IsCancellationRequested){await Task.Delay(2000,ct);if(!Ready){var current=peer;if(current is{Active:true}){visible=false;await current.EndAsync("Sessão interativa Windows indisponível. Nenhum controle foi iniciado.");Audit("agent_unavailable_session_stopped");}}}}
/// <summary>
/// Inherited rules are dropped. Network logons are denied, and the agent's identity is the current
/// user in console mode or the service's virtual account otherwise.
/// </summary>
PipeSecurity Security(){var security=new PipeSecurity();security.SetAccessRuleProtection(true,false);security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,AccessControlType.Deny));security.AddAccessRule(new(new SecurityIdentifier(config.OwnerSid),PipeAccessRights.ReadWrite,AccessControlType.Allow));security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));var agentSid=console?WindowsIdentity.GetCurrent().User!:(SecurityIdentifier)new NTAccount(@"NT SERVICE",ServiceNames.Name).Translate(typeof(SecurityIdentifier));security.AddAccessRule(new(agentSid,PipeAccessRights.FullControl,AccessControlType.Allow));return security;}
/// <summary>
/// Ownership of a connected pipe moves to Client. Nulling the local stops finally from disposing
/// it. An IOException, such as when all 8 instances are busy, causes a 500 ms wait before retrying.
/// </summary>
async Task Pipes(CancellationToken ct){while(!ct.IsCancellationRequested){NamedPipeServerStream? pipe=null;try{pipe=NamedPipeServerStreamAcl.Create(pipeName,PipeDirection.InOut,8,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,65536,65536,Security());await pipe.WaitForConnectionAsync(ct);_=Client(pipe,ct);pipe=null;}catch(IOException){await Task.Delay(500,ct);}finally{pipe?.Dispose();}}}
void RequireAgent(PipeWire wire){if(!ReferenceEquals(agent,wire)||!Ready||peer?.Connected!=true)throw new InvalidOperationException("Agente ou servidor indisponível.");}
bool ControlAvailable()=>Ready;
void ShowStatus(string text)=>_=PushState();
/// <summary>
/// Clearing visible stops SessionData from forwarding until it is set to true again.
/// </summary>
void SessionStarted(){visible=false;_=StartVisible();Audit("session_started");}
void SessionEnded(){visible=false;_=EndVisible();}
void SessionData(SessionData data){if(Ready&&visible)_=Notify("data",data);}
}
