/*
 * Holds the service's persistent machine state: a P-256 identity key and a list of permanent
 * access grants. Each is kept in its own DPAPI-encrypted file under the root. The constructor
 * loads both files, or generates and saves a new key if none is stored. After that, Grant and
 * Revoke change the list under one lock and rewrite the whole file through Atomic.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Zalvivio.Remote.Core;

namespace Zalvivio.Remote.ServicePlatform;

public sealed class MachineState
{
    private readonly object gate = new();
    private readonly string root;
    private List<PermanentAccess> grants = [];
    public MachineState(string root)
    {
        this.root = root;
        Directory.CreateDirectory(root);
        // If a saved key exists, importing it replaces this generated key.
        Identity = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = Path.Combine(root, "identity.machine");
        if (File.Exists(key))
        {
            // Protect zeroes the bytes read from disk, and the decrypted key is zeroed even if the
            // import throws.
            var bytes = Protect(File.ReadAllBytes(key), false);
            try
            {
                Identity.ImportPkcs8PrivateKey(bytes, out _);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        else
        {
            Atomic(key, Protect(Identity.ExportPkcs8PrivateKey(), true));
        }

        var file = Path.Combine(root, "grants.machine");
        if (File.Exists(file))
        {
            var bytes = Protect(File.ReadAllBytes(file), false);
            try
            {
                grants = JsonSerializer.Deserialize<List<PermanentAccess>>(bytes, Protocol.Json) ?? [];
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }
    public ECDsa Identity { get; }
    /// <summary>
    /// Writing a .tmp sibling and then moving it over the target means a crash leaves either the
    /// old file or the new one, never a partial file.
    /// </summary>
    public static void Atomic(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Grant keeps at most one grant per user, device and server, because SingleOrDefault throws
    /// when two grants match.
    /// </summary>
    public PermanentAccess? Resolve(string user, string device, string server)
    {
        lock (gate)
        {
            return grants.SingleOrDefault(g =>
                g.UserId == user && g.RequesterDevice == device && g.Server == server);
        }
    }
    public string[] Authorized
    {
        // For example, UserId u1 with an empty email on device d1 gives "Conta u1 · dispositivo
        // d1".
        get { lock (gate) return grants.Select(g => (g.UserEmail == "" ? "Conta " + g.UserId : g.UserEmail) + " · dispositivo " + g.RequesterDevice).ToArray(); }
    }

    public bool Enabled { get { lock (gate) return grants.Count != 0; } }
    public void Grant(PermanentAccess grant)
    {
        lock (gate)
        {
            grants.RemoveAll(g => g.UserId == grant.UserId && g.RequesterDevice == grant.RequesterDevice && g.Server == grant.Server);
            grants.Add(grant);
            Save();
        }
    }
    public void Revoke()
    {
        lock (gate)
        {
            grants.Clear();
            Save();
        }
    }
    private void Save()
    {
        // Runs inside the caller's lock, so each list change and its file write stay in step.
        var bytes = Protect(JsonSerializer.SerializeToUtf8Bytes(grants, Protocol.Json), true);
        Atomic(Path.Combine(root, "grants.machine"), bytes);
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public nint Data;
    }
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string? description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint pointer);
    /// <summary>
    /// Copies the input to unmanaged memory for DPAPI. Flag 0x1 forbids any UI, and 0x4 scopes
    /// encryption to the machine rather than to one user. DPAPI's output buffer is freed with
    /// LocalFree. The caller's input array is zeroed in the finally block, so the caller must not
    /// reuse it.
    /// </summary>
    private static byte[] Protect(byte[] bytes, bool encrypt)
    {
        var input = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        Blob output = default;
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            var ok = encrypt
                ? CryptProtectData(ref input, null, nint.Zero, nint.Zero, nint.Zero, 0x1 | 0x4, out output)
                : CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 0x1, out output);
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
            if (output.Data != nint.Zero) LocalFree(output.Data);
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
