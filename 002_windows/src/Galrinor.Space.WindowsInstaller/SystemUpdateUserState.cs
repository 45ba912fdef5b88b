/*
 * Reads and writes the system-update state file of the desktop user while the installer runs under
 * possibly elevated rights. Every access goes through AsInteractiveUser, which impersonates the
 * token of the interactive shell process after confirming it belongs to the current user.
 * ResolveStatePath uses WindowsSystemNsisUpdate.ResolveUserStatePath when state.ini or the
 * install's install-type.json marks a system NSIS update; otherwise it uses state.system.ini.
 * Write takes the state write lock, rejects a replaced transaction, then writes atomically.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Galrinor.Space.WindowsLauncher;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class SystemUpdateUserState
    {
        public static string DirectoryPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Galrinor CN\Galrinor CN Launcher");
            }
        }

        /// <summary>
        /// The state.ini flag wins first; the marker file is consulted only when that flag is not
        /// "1".
        /// </summary>
        private static string ResolveStatePath()
        {
            Dictionary<string, string> launcherState = WindowsSystemNsisUpdate.Read(
                Path.Combine(DirectoryPath, "state.ini"));
            string installDirectory = WindowsSystemNsisUpdate.Get(launcherState, "installDir");
            if (!string.IsNullOrWhiteSpace(installDirectory)
                && WindowsSystemNsisUpdate.Get(launcherState, "systemNsisUpdate") == "1")
            {
                return WindowsSystemNsisUpdate.ResolveUserStatePath(DirectoryPath, true, installDirectory);
            }
            // A missing or unreadable marker file falls back to state.system.ini; other exception
            // types propagate.
            try
            {
                if (!string.IsNullOrWhiteSpace(installDirectory)
                    && WindowsSystemNsisUpdate.IsSystemMarker(File.ReadAllText(Path.Combine(
                        installDirectory, "resources", "install-type.json"))))
                {
                    return WindowsSystemNsisUpdate.ResolveUserStatePath(DirectoryPath, true, installDirectory);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return Path.Combine(DirectoryPath, "state.system.ini");
        }

        public static Dictionary<string, string> Read()
        {
            return AsInteractiveUser(() => WindowsSystemNsisUpdate.Read(ResolveStatePath()));
        }

        public static void Write(
            IDictionary<string, string> transaction,
            IDictionary<string, string> state,
            bool result)
        {
            AsInteractiveUser(() =>
            {
                // The launcher directory is rejected before any path is resolved or any lock is
                // taken.
                if (!WindowsIdeIdentity.HasNoReparsePoint(DirectoryPath))
                {
                    throw new IOException("System 更新用户状态目录不安全。");
                }
                string path = ResolveStatePath();
                using (LauncherState.AcquireStateWriteLock(path))
                {
                    // The stored transaction must still match the caller's transaction; otherwise
                    // another install has replaced it and nothing is written.
                    if (!WindowsSystemNsisUpdate.Matches(transaction, WindowsSystemNsisUpdate.Read(path)))
                    {
                        throw new InvalidDataException("System 更新事务已经被其他安装替换。");
                    }
                    // On success the same state is also written to system-nsis-update.ini, before
                    // the main state file.
                    if (result)
                    {
                        KeyValueFile.WriteAtomically(
                            Path.Combine(DirectoryPath, "system-nsis-update.ini"), state);
                    }
                    KeyValueFile.WriteAtomically(path, state);
                }
                // The value only satisfies AsInteractiveUser's Func<T> signature.
                return true;
            });
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when no shell process is found, its token cannot be
        /// opened with duplicate, impersonate and query rights, or the token belongs to a different
        /// user. Impersonation ends when the using block exits, and the token handle is closed in
        /// finally.
        /// </summary>
        private static T AsInteractiveUser<T>(Func<T> action)
        {
            const uint TokenDuplicate = 0x0002;
            const uint TokenImpersonate = 0x0004;
            const uint TokenQuery = 0x0008;
            using (Process desktop = WindowsProcessSecurity.FindInteractiveShellProcess())
            {
                IntPtr token = IntPtr.Zero;
                if (desktop == null || !NativeMethods.OpenProcessToken(
                    desktop.Handle, TokenDuplicate | TokenImpersonate | TokenQuery,
                    out token))
                {
                    throw new UnauthorizedAccessException("无法取得原交互用户身份。");
                }
                try
                {
                    if (!WindowsProcessSecurity.TokenBelongsToCurrentUser(token))
                    {
                        throw new UnauthorizedAccessException("原交互用户与安装器账户不同。");
                    }
                    using (System.Security.Principal.WindowsIdentity.Impersonate(token))
                    {
                        return action();
                    }
                }
                finally
                {
                    NativeMethods.CloseHandle(token);
                }
            }
        }
    }
}
