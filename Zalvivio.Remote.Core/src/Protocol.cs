/*
 * Provides JSON and WebSocket helpers for remote-session messages, and an AES-GCM cipher for
 * session payloads whose keys come from an ECDH exchange mixed with a shared password.
 * ReceiveAsync joins text frames into one buffer of at most 4 MiB, and Parse turns it into an
 * object. SessionCipher.Create needs the other side's public key and the same password, session,
 * technician and host strings on both ends; otherwise every Decrypt fails. Each cipher keeps
 * separate send and receive counters, so messages must be decrypted in the order they were
 * encrypted.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Zalvivio.Remote.Core;
public sealed record SessionData(string Kind,string Data="",int X=0,int Y=0,int Code=0,bool Down=false,int Monitor=-1,int Sequence=0);
public static class Protocol
{
 public const int MaxMessage=4_194_304;
 public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 public static byte[] Bytes<T>(T value)=>JsonSerializer.SerializeToUtf8Bytes(value,Json);
 public static T Parse<T>(byte[] value)=>JsonSerializer.Deserialize<T>(value,Json)??throw new InvalidDataException("Mensagem vazia.");
 /// <summary>
 /// Reads the first 8 bytes of the SHA-256 hash as a big-endian number and maps it into
 /// 100000000000..999999999999, so the ID is always 12 digits.
 /// </summary>
 public static string DeviceId(byte[] publicKey)=>(BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(publicKey))%900_000_000_000+100_000_000_000).ToString();
 /// <summary>
 /// 16 random bytes become 32 uppercase hex characters.
 /// </summary>
 public static string Password()=>Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
 /// <summary>
 /// Returns null on a close frame and throws on a binary frame or once the total would pass
 /// MaxMessage.
 /// </summary>
 public static async Task<byte[]?> ReceiveAsync(WebSocket socket,CancellationToken ct){using var output=new MemoryStream();var buffer=new byte[32768];WebSocketReceiveResult result;do{result=await socket.ReceiveAsync(buffer,ct);if(result.MessageType==WebSocketMessageType.Close)return null;if(result.MessageType!=WebSocketMessageType.Text||output.Length+result.Count>MaxMessage)throw new InvalidDataException("Mensagem inválida ou muito grande.");output.Write(buffer,0,result.Count);}while(!result.EndOfMessage);return output.ToArray();}
 /// <summary>
 /// A 20-second deadline is linked to the caller's token, so a stalled send is cancelled.
 /// </summary>
 public static async Task SendAsync(WebSocket socket,Packet packet,CancellationToken ct){using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(20));await socket.SendAsync(new ArraySegment<byte>(Bytes(packet)),WebSocketMessageType.Text,true,deadline.Token);}
}
public sealed class SessionCipher:IDisposable
{
 /// <summary>
 /// The context salt is passed as associated data to every Encrypt and Decrypt call.
 /// </summary>
 private readonly AesGcm send,receive;private ulong sent,received;private readonly byte[] context;
 private SessionCipher(byte[] tx,byte[] rx,byte[] binding){send=new AesGcm(tx,16);receive=new AesGcm(rx,16);context=binding;}
 public static SessionCipher Create(ECDiffieHellman own,string remoteKey,string password,string session,string technician,string host,bool isHost)
 { using var peer=ECDiffieHellman.Create();peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(remoteKey),out _);
   var salt=SHA256.HashData(Encoding.UTF8.GetBytes($"Zalvivio-Remote-v1|{session}|{technician}|{host}"));
   var shared=own.DeriveKeyMaterial(peer.PublicKey);var authKey=SHA256.HashData(Encoding.UTF8.GetBytes(password.Trim()));
   // The password hash salts the root key. Each direction then gets its own key, labelled
   // host-to-technician or technician-to-host.
   var root=HKDF.DeriveKey(HashAlgorithmName.SHA256,shared,32,authKey,salt);var hostKey=HKDF.DeriveKey(HashAlgorithmName.SHA256,root,32,salt,"host-to-technician"u8.ToArray());
   var technKey=HKDF.DeriveKey(HashAlgorithmName.SHA256,root,32,salt,"technician-to-host"u8.ToArray());
   // isHost swaps the keys, so one side's send key is the other side's receive key.
   var cipher=new SessionCipher(isHost?hostKey:technKey,isHost?technKey:hostKey,salt);CryptographicOperations.ZeroMemory(shared);CryptographicOperations.ZeroMemory(root);CryptographicOperations.ZeroMemory(authKey);CryptographicOperations.ZeroMemory(hostKey);CryptographicOperations.ZeroMemory(technKey);
   return cipher;
 }
 public string Encrypt(SessionData data)
 { var plain=Protocol.Bytes(data);var package=new byte[8+plain.Length+16];BinaryPrimitives.WriteUInt64BigEndian(package,sent++);var nonce=new byte[12];package.AsSpan(0,8).CopyTo(nonce.AsSpan(4));
   send.Encrypt(nonce,plain,package.AsSpan(8,plain.Length),package.AsSpan(8+plain.Length,16),context);return Convert.ToBase64String(package);
 }
 public SessionData Decrypt(string encoded)
 { var package=Convert.FromBase64String(encoded);if(package.Length<24||BinaryPrimitives.ReadUInt64BigEndian(package)!=received)throw new CryptographicException("Sequência da sessão inválida.");
   var nonce=new byte[12];package.AsSpan(0,8).CopyTo(nonce.AsSpan(4));var plain=new byte[package.Length-24];
   receive.Decrypt(nonce,package.AsSpan(8,plain.Length),package.AsSpan(8+plain.Length,16),plain,context);var data=Protocol.Parse<SessionData>(plain);received++;return data;
 }
 public void Dispose(){send.Dispose();receive.Dispose();}
}
