using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace WelriNia.Utils;

/// <summary>
/// Starts a program from the service (session 0) on the desktop of the console user's session, with the
/// token of that session's winlogon.exe, so that an installer runs elevated without a UAC prompt.
/// </summary>
internal static class ProcessLauncher
{
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const uint TOKEN_DUPLICATE = 0x0002;
    private const int SecurityIdentification = 1;
    private const int TokenPrimary = 1;
    private const uint NORMAL_PRIORITY_CLASS = 0x00000020;
    private const uint CREATE_NEW_CONSOLE = 0x00000010;

    /// <summary>Throws when the program could not be started.</summary>
    internal static void StartProcessAndBypassUAC(string applicationPath)
    {
        uint sessionId = WTSGetActiveConsoleSessionId();

        using Process winlogon = Process.GetProcessesByName("winlogon").FirstOrDefault(p => (uint)p.SessionId == sessionId)
                                 ?? throw new Exception($"No winlogon process in session {sessionId}");

        // An installer package is run by msiexec; anything else is started as it is.
        string commandLine = Path.GetExtension(applicationPath).Equals(".msi", StringComparison.OrdinalIgnoreCase)
            ? $"msiexec.exe /i \"{applicationPath}\""
            : $"\"{applicationPath}\"";

        IntPtr process = IntPtr.Zero, token = IntPtr.Zero, primaryToken = IntPtr.Zero;
        try
        {
            process = OpenProcess(MAXIMUM_ALLOWED, false, (uint)winlogon.Id);
            if (process == IntPtr.Zero || !OpenProcessToken(process, TOKEN_DUPLICATE, out token))
                throw new Win32Exception();

            var attributes = new SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>() };
            if (!DuplicateTokenEx(token, MAXIMUM_ALLOWED, ref attributes, SecurityIdentification, TokenPrimary, out primaryToken))
                throw new Win32Exception();

            var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUser(primaryToken, null, new StringBuilder(commandLine), ref attributes, ref attributes, false,
                    NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE, IntPtr.Zero, null, ref startupInfo, out PROCESS_INFORMATION processInfo))
                throw new Win32Exception();

            CloseHandle(processInfo.hThread);
            CloseHandle(processInfo.hProcess);
        }
        finally
        {
            if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
            if (token != IntPtr.Zero) CloseHandle(token);
            if (process != IntPtr.Zero) CloseHandle(process);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public uint dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, ref SECURITY_ATTRIBUTES tokenAttributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, StringBuilder commandLine,
        ref SECURITY_ATTRIBUTES processAttributes, ref SECURITY_ATTRIBUTES threadAttributes, bool inheritHandles,
        uint creationFlags, IntPtr environment, string? currentDirectory, ref STARTUPINFO startupInfo,
        out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
