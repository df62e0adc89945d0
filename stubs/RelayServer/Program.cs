// Stand-in for the relay server, which is not part of this source: a small working relay with its
// state in memory only, following ../shared/PROTOCOL.md. It serves wss://HOST:PORT/remote with a
// self-signed certificate made at start and prints the certificate's pin.
using Zalvivio.Remote.RelayServer;

var (app, pin) = RelayHost.Create(args);
await app.StartAsync();
foreach (var address in app.Urls) Console.WriteLine($"Relay: {address.Replace("https://", "wss://")}/remote");
Console.WriteLine($"Fingerprint TLS (SHA-256): {pin}");
await app.WaitForShutdownAsync();
