using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Galrinor.Space.WindowsInstaller
{
    /// <summary>
    /// kernel32, advapi32, userenv and user32 imports declare SetLastError, so
    /// Marshal.GetLastWin32Error is valid right after one of them fails. Handles from OpenProcess,
    /// OpenProcessToken, DuplicateTokenEx and CreateProcessWithTokenW must be closed with
    /// CloseHandle. The handle from GetCurrentProcess is a pseudo-handle and needs no close.
    /// </summary>
    internal static class NativeMethods
    {
        public const uint PROCESS_TERMINATE = 0x0001;
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        public const uint SYNCHRONIZE = 0x00100000;
        /// <summary>
        /// WaitForSingleObject returns WAIT_OBJECT_0 when the handle is signalled and WAIT_TIMEOUT
        /// when the wait runs out.
        /// </summary>
        public const uint WAIT_OBJECT_0 = 0;
        public const uint WAIT_TIMEOUT = 0x102;
        public const uint TOKEN_QUERY = 0x0008;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool IsWow64Process(IntPtr process, out bool wow64Process);

        /// <summary>
        /// The size is IntPtr so it matches the native SIZE_T width in both 32-bit and 64-bit
        /// processes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr bytesRead);

        /// <summary>
        /// On input, size is the buffer capacity in characters. On success it is the number of
        /// characters written, without the terminator.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr process, uint exitCode);

        /// <summary>
        /// This returns an NTSTATUS, not a BOOL. Zero is success and negative values are errors.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        public static extern int NtQueryInformationProcess(IntPtr process, int informationClass,
            ref ProcessBasicInformation information, int length, IntPtr returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(IntPtr token, TokenInformationClass informationClass,
            out TokenElevation information, int length, out int returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes,
            SecurityImpersonationLevel level, TokenType type, out IntPtr newToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateProcessWithTokenW(IntPtr token, uint logonFlags, string applicationName,
            StringBuilder commandLine, uint creationFlags, IntPtr environment, string currentDirectory,
            ref StartupInfo startupInfo, out ProcessInformation processInformation);

        /// <summary>
        /// A block made here must be freed with DestroyEnvironmentBlock, even if process creation
        /// fails later.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool DestroyEnvironmentBlock(IntPtr environment);

        /// <summary>
        /// This returns zero when no shell window exists.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);
    }
}
