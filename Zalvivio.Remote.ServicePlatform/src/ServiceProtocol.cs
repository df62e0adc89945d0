/*
 * Runs the client side of a named-pipe link to a local service process. It connects, hands the
 * pipe handle and expected process id to ServiceIdentity, then exchanges IpcPacket frames through
 * PipeWire. Requests are matched to replies by a random id held in the pending map. A single
 * background read loop completes those waits and raises events for pushed state, consent, session
 * start and end, and session data. Snapshot is set by "status" at connect, replaced on every
 * "state" frame and cleared when the loop stops.
 */
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Text.Json;
using Zalvivio.Remote.Core;

namespace Zalvivio.Remote.ServicePlatform;

public sealed record ServiceSnapshot(string DeviceId,string Server,string Connection,bool AgentReady,bool PermanentEnabled,bool Active,string Session,PermissionSet Permissions,string TemporaryPassword,string RemoteUser,string RemoteDevice,string AccountEmail,string[] AuthorizedUsers,string Transport="Relay WSS",bool LoginScreenControl=false);
public sealed record IpcPacket(string Kind,string Id="",string Data="",string Session="",long Sequence=0);
public sealed record IpcReply(bool Success,string Json="",string Error="");
public sealed record ServiceLogin(string Email,string Password,string DeviceName);

public sealed class ServicePipeClient:ISessionChannel,IAsyncDisposable
{
    readonly NamedPipeClientStream pipe;
    readonly CancellationTokenSource lifetime=new();
    readonly ConcurrentDictionary<string,TaskCompletionSource<IpcReply>> pending=new();
    readonly PipeWire wire;
    Task? reader;int disposed;
    public ServiceSnapshot? Snapshot{get;private set;}
    public bool Active=>Snapshot?.Active==true;
    public string SessionId=>Snapshot?.Session??"";
    /// <summary>
    /// With no snapshot, this falls back to a fresh PermissionSet(true,false).
    /// </summary>
    public PermissionSet Permissions=>Snapshot?.Permissions??new(true,false);
    public event Action<SessionData>? Data;
    public event Action? Ended;
    public event Action<ServiceSnapshot>? Changed;
    public event Action<string>? Consent;
    public event Action? Started;
    public event Action? Disconnected;
    ServicePipeClient(string name){pipe=new(".",name,PipeDirection.InOut,PipeOptions.Asynchronous,System.Security.Principal.TokenImpersonationLevel.Impersonation);wire=new(pipe);}
    /// <summary>
    /// A running pid of 0 fails the returned task instead of throwing synchronously.
    /// </summary>
    public static Task<ServicePipeClient> Connect(CancellationToken ct=default){uint pid=ServiceIdentity.RunningPid();return pid!=0?ConnectVerified(ServiceNames.Pipe,pid,ct):Task.FromException<ServicePipeClient>(new InvalidOperationException("Serviço não instalado ou não está em execução."));}
    /// <summary>
    /// The read loop must start before the first Request, because only that loop completes reply
    /// waits. Any failure disposes the half-built client and rethrows.
    /// </summary>
    public static async Task<ServicePipeClient> ConnectVerified(string name,uint expectedPid,CancellationToken ct)
    {var client=new ServicePipeClient(name);try{await client.pipe.ConnectAsync(5000,ct);ServiceIdentity.VerifyPipe(client.pipe.SafePipeHandle,expectedPid);client.reader=client.ReadLoop();client.Snapshot=await client.Request<ServiceSnapshot>("status");return client;}catch{await client.DisposeAsync();throw;}}
    /// <summary>
    /// The completion source is registered under a fresh id before sending, so a fast reply cannot
    /// be missed. The wait lasts up to 30 seconds or until disposal. An unsuccessful reply becomes
    /// InvalidOperationException carrying the service's error text, and the id is removed in every
    /// case.
    /// </summary>
    public async Task<T?> Request<T>(string kind,object? data=null)
    {var id=Guid.NewGuid().ToString("N");var result=new TaskCompletionSource<IpcReply>(TaskCreationOptions.RunContinuationsAsynchronously);pending[id]=result;try{await wire.Send(new(kind,id,JsonSerializer.Serialize<object?>(data,Protocol.Json)),lifetime.Token);var reply=await result.Task.WaitAsync(TimeSpan.FromSeconds(30),lifetime.Token);if(!reply.Success)throw new InvalidOperationException(reply.Error);return JsonSerializer.Deserialize<T>(reply.Json,Protocol.Json);}finally{pending.TryRemove(id,out _);}}
    /// <summary>
    /// The session tag defaults to the current snapshot session, or an empty string when there is
    /// no snapshot.
    /// </summary>
    public Task SendDataAsync(SessionData data,string? expectedSession=null)=>wire.Send(new("data","",JsonSerializer.Serialize(data,Protocol.Json),expectedSession??SessionId),lifetime.Token);
    /// <summary>
    /// Any listed exception, including an unknown frame kind, ends the loop quietly. The finally
    /// block clears Snapshot, fails every outstanding request with IOException, then raises Ended
    /// and Disconnected.
    /// </summary>
    async Task ReadLoop()
    {
        try
        {
            while(!lifetime.IsCancellationRequested){var frame=await wire.Read(lifetime.Token);switch(frame.Kind){
                // Replies whose id is no longer pending, such as after a timeout, are dropped.
                case "reply":if(pending.TryGetValue(frame.Id,out var r))r.TrySetResult(JsonSerializer.Deserialize<IpcReply>(frame.Data,Protocol.Json)!);break;
                case "state":Snapshot=JsonSerializer.Deserialize<ServiceSnapshot>(frame.Data,Protocol.Json);Changed?.Invoke(Snapshot!);break;
                case "consent":Consent?.Invoke(frame.Data);break;
                case "started":Started?.Invoke();break;
                case "ended":Ended?.Invoke();break;
                case "data":Data?.Invoke(JsonSerializer.Deserialize<SessionData>(frame.Data,Protocol.Json)!);break;
                default:throw new InvalidDataException("Evento IPC inesperado.");}}
        }
        catch(Exception ex) when(ex is IOException or OperationCanceledException or InvalidOperationException or System.Text.Json.JsonException or ArgumentException){}
        finally{Snapshot=null;foreach(var p in pending.Values)p.TrySetException(new IOException("Serviço desconectado."));Ended?.Invoke();Disconnected?.Invoke();}
    }
    /// <summary>
    /// The interlocked exchange makes repeat calls return at once. The token source is disposed
    /// only after the reader task has finished.
    /// </summary>
    public async ValueTask DisposeAsync(){if(Interlocked.Exchange(ref disposed,1)!=0)return;lifetime.Cancel();pipe.Dispose();if(reader!=null)await reader;lifetime.Dispose();}
}
