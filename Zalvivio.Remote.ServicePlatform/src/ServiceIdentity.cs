/*
 * Finds the process of the registered Windows service through the service control manager, and
 * checks that a named pipe's server process is that service. QueryPid returns 0 on any failure,
 * and VerifyPipe treats 0 as a mismatch, so a missing service makes verification fail. ImagePath
 * returns a process's executable path.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Zalvivio.Remote.ServicePlatform;

public static class ServiceIdentity
{
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessStatus
    {
        /// <summary>
        /// Nine 32-bit fields that match SERVICE_STATUS_PROCESS; their size is passed to
        /// QueryServiceStatusEx.
        /// </summary>
        public uint Type, State, Controls, Win32Exit, ServiceExit, Checkpoint, WaitHint, Pid, Flags;
    }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(nint service, int info, out ProcessStatus status, int size, out int needed);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, System.Text.StringBuilder path, ref uint size);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
    public static string ImagePath(uint pid)
    {
        // 0x1000 requests only limited query information, which is enough to read the image name.
        var process = OpenProcess(0x1000, false, pid);
        if (process == nint.Zero) throw new UnauthorizedAccessException("Não foi possível verificar o executável do agente.");
        try
        {
            // 32768 characters covers the longest extended-length path. The size goes in as the
            // capacity and comes back as the number of characters written.
            var path = new System.Text.StringBuilder(32768);
            uint size = (uint)path.Capacity;
            if (!QueryFullProcessImageName(process, 0, path, ref size))
                throw new UnauthorizedAccessException("Executável do agente não verificado.");
            return path.ToString();
        }
        finally { CloseHandle(process); }
    }
    public static uint RunningPid() => QueryPid(true);
    public static uint ExistingPid() => QueryPid(false);
    private static uint QueryPid(bool runningOnly)
    {
        var manager = OpenSCManager(null, null, 0x1);
        if (manager == nint.Zero) return 0;
        try
        {
            var service = OpenService(manager, ServiceNames.Name, 0x4);
            if (service == nint.Zero) return 0;
            try
            {
                // Info level 0 returns the process status. With runningOnly set, any state other
                // than 4 (running) yields 0, so RunningPid returns 0 for a stopped or starting
                // service.
                return QueryServiceStatusEx(service, 0, out var status,
                    Marshal.SizeOf<ProcessStatus>(), out _) &&
                    (!runningOnly || status.State == 0x4) ? status.Pid : 0;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
    public static void VerifyPipe(SafePipeHandle pipe, uint expectedPid)
    {
        // Throws when no service pid was found, when the pipe's server pid cannot be read, or when
        // the two pids differ.
        if (expectedPid == 0 || !GetNamedPipeServerProcessId(pipe, out var actual) || actual != expectedPid)
            throw new UnauthorizedAccessException("O processo do pipe não corresponde ao serviço Windows registrado.");
    }
}
