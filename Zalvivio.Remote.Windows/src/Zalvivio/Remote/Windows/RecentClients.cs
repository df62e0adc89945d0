/*
 * Builds the command line and the Windows shortcut that reopen a connection to a recent client.
 * Arguments checks the client ID, the profile name and the server before it formats "--connect",
 * "--profile" and a quoted "--endpoint". Create calls it through the WScript.Shell COM object.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zalvivio.Remote.Windows;

public sealed record RecentClient(string Id, string Name, string Server, DateTimeOffset LastConnected)
{
    /// <summary>
    /// Shown in local time as day/month/year and 24-hour time.
    /// </summary>
    public string LastAccess => LastConnected.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
}

internal static class ClientShortcuts
{
    /// <summary>
    /// The checks run in this order: ID, then profile, then server. The ID must be exactly 12 ASCII
    /// digits. The profile may hold only ASCII letters, digits and '-'. The server must be an
    /// absolute "wss" URI with no '"', so the quoted endpoint argument cannot be cut short.
    /// </summary>
    internal static string Arguments(
        RecentClient client,
        string profile) =>
        client.Id.Length == 12 && client.Id.All(char.IsAsciiDigit) ? profile.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-') ? throw new InvalidDataException("Perfil inválido.") : Uri.TryCreate(client.Server, UriKind.Absolute, out var uri) && uri.Scheme == "wss" && !client.Server.Contains('"') ? $"--connect {client.Id} --profile {profile} --endpoint \"{client.Server}\"" : throw new InvalidDataException("Servidor inválido.") : throw new InvalidDataException("ID inválido.");

    internal static void Create(string path, RecentClient client, LocalStore store, string? executable = null)
    {
        var program = executable ?? Environment.ProcessPath ?? throw new InvalidOperationException("Executável não localizado.");
        // Only the file named "Zalvivio Remote.exe" may be the shortcut target, so a shortcut
        // never points at another host binary.
        if (!Path.GetFileName(program).Equals("Zalvivio Remote.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Crie o atalho usando o aplicativo publicado.");
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Atalhos indisponíveis no Windows."));
        // The full path makes the shortcut land where the caller named it, whatever the current
        // directory.
        dynamic shortcut = shell.CreateShortcut(Path.GetFullPath(path));
        try
        {
            shortcut.TargetPath = program;
            // The profile is the last path segment of the store's root folder.
            shortcut.Arguments = Arguments(client, Path.GetFileName(store.Root));
            shortcut.WorkingDirectory = Path.GetDirectoryName(program);
            shortcut.Description = "Conectar a " + client.Name;
            // ",0" selects the first icon inside the executable.
            shortcut.IconLocation = program + ",0";
            shortcut.Save();
        }
        finally { Marshal.FinalReleaseComObject(shortcut); Marshal.FinalReleaseComObject(shell); }
    }
}
