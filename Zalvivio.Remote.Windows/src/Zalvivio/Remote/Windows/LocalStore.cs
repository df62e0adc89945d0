/*
 * Keeps per-profile local state for a Windows remote-access client: a persistent ECDSA device
 * identity, the server address and certificate pin, saved credentials and passwords,
 * permanent-access grants, recent clients and an audit log. The constructor must run first,
 * because it creates the profile folder, loads or creates the identity, derives the device key and
 * loads the grant vault. Secrets pass through Protect, which wraps Windows DPAPI. Each secret
 * records the server and device key it was written for, so a read ignores it after either one
 * changes.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Zalvivio.Remote.Core;

namespace Zalvivio.Remote.Windows;

public sealed class LocalStore{[DllImport("crypt32.dll",SetLastError=true)]static extern bool CryptProtectData(ref Blob input,string? description,nint entropy,nint reserved,nint prompt,int flags,out Blob output);[DllImport("crypt32.dll",SetLastError=true)]static extern bool CryptUnprotectData(ref Blob input,nint description,nint entropy,nint reserved,nint prompt,int flags,out Blob output);[DllImport("kernel32.dll")]static extern nint LocalFree(nint pointer);private readonly string deviceKey;public string Root{get;}
 /// <summary>
 /// Server keeps this default unless server.txt exists. ServerConfigured is true when that file
 /// exists or the profile is "default". vaultLock guards the secret files, the grant lists and the
 /// recent-client file.
 /// </summary>
 public string Server{get;set;}="wss://remote.example/remote";public string CertificatePin{get;set;}="";private readonly object vaultLock=new();public bool ServerConfigured{get;}
/// <summary>
/// Server and Device bind a secret to the current server and device key. Email holds the account
/// email, or the client ID for client passwords, or is empty for the access password.
/// </summary>
sealed record ScopedSecret(string Server,string Device,string Email,string Password,bool Direct=false);
public LocalStore():this(null){}
/// <summary>
/// The profile comes from the argument, else from the value after --profile, else it is "default".
/// It must be at most 40 ASCII letters, digits or hyphens.
/// </summary>
internal LocalStore(string? selectedProfile){var args=Environment.GetCommandLineArgs();int index=Array.IndexOf(args,"--profile");
 // The identity must be loaded or generated before deviceKey is derived from it. A new key is
 // stored DPAPI-encrypted, and a decrypted key is wiped after import. A missing vault, or one
 // holding JSON null, leaves both grant lists empty.
 string profile=selectedProfile??(index>=0&&args.Length>index+1?args[index+1]:"default");if(profile.Length>40||profile.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'))throw new InvalidDataException("Perfil inválido.");Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zalvivio","Remote",profile);Directory.CreateDirectory(Root);string serverPath=Path.Combine(Root,"server.txt");bool explicitServer=File.Exists(serverPath);ServerConfigured=explicitServer||profile=="default";if(explicitServer)Server=File.ReadAllText(serverPath).Trim();string pinPath=Path.Combine(Root,"tls-pin.txt");if(File.Exists(pinPath))CertificatePin=File.ReadAllText(pinPath).Trim();Identity=ECDsa.Create(ECCurve.NamedCurves.nistP256);string path=Path.Combine(Root,"identity.dpapi");if(File.Exists(path)){var decrypted=Protect(File.ReadAllBytes(path),false);try{Identity.ImportPkcs8PrivateKey(decrypted.AsSpan(),out _);}finally{CryptographicOperations.ZeroMemory(decrypted);}}else File.WriteAllBytes(path,Protect(Identity.ExportPkcs8PrivateKey(),true));deviceKey=Protocol.DeviceId(Identity.ExportSubjectPublicKeyInfo());string vaultPath=Path.Combine(Root,"permanent.dpapi");if(File.Exists(vaultPath)){var vaultJson=Protect(File.ReadAllBytes(vaultPath),false);try{var vault=JsonSerializer.Deserialize<Vault>(vaultJson,Protocol.Json)??new([],[]);incoming=vault.Incoming;outgoing=vault.Outgoing;}finally{CryptographicOperations.ZeroMemory(vaultJson);}}}
/// <summary>
/// A missing file, a decryption or parse failure, or a secret written for another server or device
/// all return null, so callers treat each case as nothing saved.
/// </summary>
ScopedSecret? ReadSecret(string name){try{string path=Path.Combine(Root,name);if(!File.Exists(path))return null;var data=Protect(File.ReadAllBytes(path),false);try{var secret=JsonSerializer.Deserialize<ScopedSecret>(data,Protocol.Json);return secret!=null&&secret.Server==Server&&secret.Device==DeviceKey?secret:null;}finally{CryptographicOperations.ZeroMemory(data);}}catch(Exception x)when(x is IOException or CryptographicException or JsonException or System.ComponentModel.Win32Exception){return null;}}
/// <summary>
/// The data goes to a .tmp file that is then moved over the target, so a failed write leaves the
/// previous file intact.
/// </summary>
void WriteSecret(string name,ScopedSecret value){string path=Path.Combine(Root,name),temporary=path+".tmp";File.WriteAllBytes(temporary,Protect(JsonSerializer.SerializeToUtf8Bytes(value,Protocol.Json),true));File.Move(temporary,path,true);}
/// <summary>
/// Only the email and password are stored, so the other two Credentials fields come back empty.
/// </summary>
public Credentials? SavedLogin(){lock(vaultLock){var secret=ReadSecret("account.dpapi");return secret==null?null:new Credentials(secret.Email,secret.Password,"","");}}
public void SaveLogin(Credentials credentials){lock(vaultLock)WriteSecret("account.dpapi",new(Server,DeviceKey,credentials.Email,credentials.Password));}
public void ForgetLogin(){lock(vaultLock)File.Delete(Path.Combine(Root,"account.dpapi"));}
public Credentials? DeviceAccessCredentials(){lock(vaultLock){var secret=ReadSecret("device-access.dpapi");return secret==null?null:new Credentials(secret.Email,secret.Password,"Dispositivo "+DeviceKey,"");}}
public void SaveDeviceAccessCredentials(Credentials credentials){lock(vaultLock)WriteSecret("device-access.dpapi",new(Server,DeviceKey,credentials.Email,credentials.Password));}
/// <summary>
/// A null account gives false.
/// </summary>
public bool IsAutomaticDeviceAccount(AccountInfo? account)=>account!=null&&DeviceAccessCredentials()?.Email==account.Email;
public void ForgetDeviceAccessCredentials(){lock(vaultLock)File.Delete(Path.Combine(Root,"device-access.dpapi"));}
/// <summary>
/// An empty string means that no access password is saved for this server and device.
/// </summary>
public string SavedAccessPassword(){lock(vaultLock)return ReadSecret("access-password.dpapi")?.Password??"";}
/// <summary>
/// Rewriting the secret resets Direct to false, so direct access must be enabled again after the
/// password changes.
/// </summary>
public void SaveAccessPassword(string value){AccessPassword.Validate(value);lock(vaultLock)WriteSecret("access-password.dpapi",new(Server,DeviceKey,"",value));}
public void ClearAccessPassword(){lock(vaultLock)File.Delete(Path.Combine(Root,"access-password.dpapi"));}
/// <summary>
/// The ID must be exactly 12 ASCII digits. The file name hashes server, pin and ID together, so the
/// ID 123456789012 under another server or pin maps to a different remote-password-&lt;64
/// hex&gt;.dpapi file.
/// </summary>
string ClientPasswordFile(string id){if(id.Length!=12||!id.All(char.IsAsciiDigit))throw new InvalidDataException("ID inválido.");return"remote-password-"+Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Server+"|"+CertificatePin+"|"+id)))+".dpapi";}
/// <summary>
/// The stored Email must equal the ID. Otherwise the result is an empty string.
/// </summary>
public string SavedClientPassword(string id){lock(vaultLock){var secret=ReadSecret(ClientPasswordFile(id));return secret?.Email==id?secret.Password:"";}}
/// <summary>
/// A client password must be 12 to 64 characters with no whitespace.
/// </summary>
public void SaveClientPassword(string id,string password){if(password.Length<12||password.Length>64||password.Any(char.IsWhiteSpace))throw new InvalidOperationException("Senha de acesso inválida.");lock(vaultLock)WriteSecret(ClientPasswordFile(id),new(Server,DeviceKey,id,password));}
public void ForgetClientPassword(string id){lock(vaultLock)File.Delete(Path.Combine(Root,ClientPasswordFile(id)));}
public bool DirectPasswordAccess{get{lock(vaultLock)return ReadSecret("access-password.dpapi")is{Direct:true,Password.Length:>0};}}
/// <summary>
/// With no saved password, enabling throws and disabling does nothing. The password is validated
/// again before the Direct flag is rewritten.
/// </summary>
public void SetDirectPasswordAccess(bool enabled){lock(vaultLock){var secret=ReadSecret("access-password.dpapi");if(secret is null){if(enabled)throw new InvalidOperationException("Defina e salve uma senha de acesso primeiro.");return;}AccessPassword.Validate(secret.Password);WriteSecret("access-password.dpapi",secret with{Direct=enabled});}}
/// <summary>
/// SavePermanent puts grants into incoming when host is true and into outgoing otherwise. Both
/// lists are persisted together in permanent.dpapi.
/// </summary>
List<PermanentAccess> incoming=[],outgoing=[];sealed record Vault(List<PermanentAccess> Incoming,List<PermanentAccess> Outgoing);
void SaveVault(){string path=Path.Combine(Root,"permanent.dpapi"),temporary=path+".tmp";File.WriteAllBytes(temporary,Protect(JsonSerializer.SerializeToUtf8Bytes(new Vault(incoming,outgoing),Protocol.Json),true));File.Move(temporary,path,true);}
/// <summary>
/// The server comparison ignores case. SingleOrDefault throws if more than one entry matches.
/// </summary>
public PermanentAccess? Incoming(string user,string device,string server){lock(vaultLock)return incoming.SingleOrDefault(x=>x.UserId==user&&x.RequesterDevice==device&&x.Server.Equals(server,StringComparison.OrdinalIgnoreCase));}
public PermanentAccess? Outgoing(string user,string host,string server){lock(vaultLock)return outgoing.SingleOrDefault(x=>x.UserId==user&&x.HostId==host&&x.Server.Equals(server,StringComparison.OrdinalIgnoreCase));}
public void SavePermanent(PermanentAccess access,bool host)
{
    // Any entry with the same host, user, requester and server is removed first, so saving the
    // same grant twice leaves one entry.
    lock(vaultLock){var list=host?incoming:outgoing;list.RemoveAll(x=>x.HostId==access.HostId&&x.UserId==access.UserId&&x.RequesterDevice==access.RequesterDevice&&x.Server.Equals(access.Server,StringComparison.OrdinalIgnoreCase));list.Add(access);SaveVault();}
}
/// <summary>
/// An empty requester removes every incoming grant. Outgoing grants are left untouched.
/// </summary>
public void RevokeLocal(string requester=""){lock(vaultLock){if(requester=="")incoming.Clear();else incoming.RemoveAll(x=>x.RequesterDevice==requester);SaveVault();}}
public void SaveServer(string value,string pin)
{
 // Changing the server or the pin deletes the login, the device-access credentials and the access
 // password. Client passwords and grants stay on disk.
 if(Server!=value||CertificatePin!=pin){ForgetLogin();ForgetDeviceAccessCredentials();ClearAccessPassword();}
 Server=value;CertificatePin=pin;File.WriteAllText(Path.Combine(Root,"server.txt"),value);File.WriteAllText(Path.Combine(Root,"tls-pin.txt"),pin);
}
/// <summary>
/// Each call appends one JSON line with the UTC time, kind and id. It does not take vaultLock.
/// </summary>
public void Audit(string kind,string id="")=>File.AppendAllText(Path.Combine(Root,"audit.jsonl"),JsonSerializer.Serialize(new{at=DateTimeOffset.UtcNow,kind,id})+Environment.NewLine);
/// <summary>
/// Each server gets its own file, named by the first 16 hex digits of the SHA-256 of Server.
/// </summary>
string RecentClientsPath=>Path.Combine(Root,"recent-clients-"+Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Server)))[..16]+".json");
/// <summary>
/// Entries for other servers or with malformed IDs are dropped, and the rest are sorted newest
/// first. Read or parse errors give an empty list.
/// </summary>
public List<RecentClient> RecentClients(){lock(vaultLock){try{string path=RecentClientsPath;var list=File.Exists(path)?JsonSerializer.Deserialize<List<RecentClient>>(File.ReadAllText(path),Protocol.Json)??[]:[];return list.Where(c=>c.Server==Server&&c.Id.Length==12&&c.Id.All(char.IsAsciiDigit)).OrderByDescending(c=>c.LastConnected).ToList();}catch(Exception x)when(x is IOException or JsonException){return[];}}}
/// <summary>
/// A blank name keeps the earlier name, or else becomes "Cliente " plus the ID. Other names are
/// trimmed and cut to 100 characters. The nested lock in RecentClients works because Monitor locks
/// are re-entrant. Only the 500 newest entries are written back.
/// </summary>
public void RecordClient(string id,string name="",DateTimeOffset? lastConnected=null){if(id.Length!=12||!id.All(char.IsAsciiDigit))throw new InvalidDataException("ID inválido.");lock(vaultLock){var list=RecentClients();var old=list.FirstOrDefault(c=>c.Id==id);list.RemoveAll(c=>c.Id==id);list.Add(new(id,string.IsNullOrWhiteSpace(name)?old?.Name??"Cliente "+id:name.Trim()[..Math.Min(name.Trim().Length,100)],Server,lastConnected??DateTimeOffset.UtcNow));string path=RecentClientsPath,temporary=path+".tmp";File.WriteAllText(temporary,JsonSerializer.Serialize(list.OrderByDescending(c=>c.LastConnected).Take(500),Protocol.Json));File.Move(temporary,path,true);}}
/// <summary>
/// The finally block frees both native buffers and zeroes the caller's input array, so that array
/// is empty afterward. Blob matches the native size-and-pointer layout.
/// </summary>
static byte[] Protect(byte[] bytes,bool encrypt){var input=new Blob{Size=bytes.Length,Data=Marshal.AllocHGlobal(bytes.Length)};Blob output=default;try{Marshal.Copy(bytes,0,input.Data,bytes.Length);if(!(encrypt?CryptProtectData(ref input,null,0,0,0,1,out output):CryptUnprotectData(ref input,0,0,0,0,1,out output)))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());byte[] result=new byte[output.Size];Marshal.Copy(output.Data,result,0,result.Length);return result;}finally{Marshal.FreeHGlobal(input.Data);if(output.Data!=0)LocalFree(output.Data);CryptographicOperations.ZeroMemory(bytes);}}struct Blob{public int Size;public nint Data;}
public ECDsa Identity{get;}
string DeviceKey=>deviceKey;
}
