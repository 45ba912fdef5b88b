using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class WindowsProcessSecurity
    {
        /// <summary>
        /// Throws Win32Exception when the token cannot be queried; callers that need a yes/no
        /// answer catch it.
        /// </summary>
        public static bool IsCurrentProcessElevated()
        {
            IntPtr token;
            if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), NativeMethods.TOKEN_QUERY, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                TokenElevation elevation;
                int length;
                if (!NativeMethods.GetTokenInformation(token, TokenInformationClass.TokenElevation,
                    out elevation, Marshal.SizeOf(typeof(TokenElevation)), out length))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return elevation.TokenIsElevated != 0;
            }
            finally
            {
                NativeMethods.CloseHandle(token);
            }
        }

        /// <summary>
        /// 提升后的进程必须仍属于桌面的交互用户，否则会写入他人的配置文件。
        /// </summary>
        public static bool IsElevationCompatibleWithInteractiveUser()
        {
            try
            {
                // Only an elevated process is compared with the desktop owner; an unelevated one
                // is accepted as is.
                if (!IsCurrentProcessElevated())
                {
                    return true;
                }
                // The shell of this session stands for the interactive user. A missing shell, an
                // unopenable process or token, or any error counts as a mismatch.
                using (Process shell = FindInteractiveShellProcess())
                {
                    if (shell == null)
                    {
                        return false;
                    }
                    IntPtr process = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, shell.Id);
                    if (process == IntPtr.Zero)
                    {
                        return false;
                    }
                    try
                    {
                        IntPtr token;
                        if (!NativeMethods.OpenProcessToken(process, NativeMethods.TOKEN_QUERY, out token))
                        {
                            return false;
                        }
                        try
                        {
                            return TokenBelongsToCurrentUser(token);
                        }
                        finally
                        {
                            NativeMethods.CloseHandle(token);
                        }
                    }
                    finally
                    {
                        NativeMethods.CloseHandle(process);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the process owning the shell window only when it runs in this process's session,
        /// and the caller disposes it. Returns null when there is no shell window or its process
        /// has gone.
        /// </summary>
        public static Process FindInteractiveShellProcess()
        {
            IntPtr window = NativeMethods.GetShellWindow();
            if (window == IntPtr.Zero)
            {
                return null;
            }
            int processId;
            NativeMethods.GetWindowThreadProcessId(window, out processId);
            if (processId == 0)
            {
                return null;
            }
            Process process;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return null;
            }
            using (Process current = Process.GetCurrentProcess())
            {
                if (process.SessionId == current.SessionId)
                {
                    return process;
                }
            }
            process.Dispose();
            return null;
        }

        /// <summary>
        /// Compares user SIDs. A zero handle, an identity without a user or any failure gives
        /// false.
        /// </summary>
        public static bool TokenBelongsToCurrentUser(IntPtr token)
        {
            if (token == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                using (WindowsIdentity owner = new WindowsIdentity(token))
                using (WindowsIdentity current = WindowsIdentity.GetCurrent())
                {
                    return owner.User != null && owner.User.Equals(current.User);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
