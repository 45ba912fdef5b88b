/*
 * Defines shared installer types: structs and enums laid out to match Windows native structures
 * for token, process and shell-property calls, the fixed product identity strings and GUIDs, and
 * numeric exit codes. Three interfaces abstract processes and timing: an environment enumerates
 * update processes and supplies sleeping and elapsed time, each enumerated process can be asked to
 * exit and be waited on, and a separate process view supports a graceful close or a kill. Nothing
 * here holds state; it is all constants, layouts and contracts.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Threading;
using WinForms = global::System.Windows.Forms;
using Drawing = global::System.Drawing;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Galrinor.Space.WindowsInstaller
{
    /// <summary>
    /// Receives the elevation flag from a token query; a nonzero TokenIsElevated means the token is
    /// elevated.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TokenElevation
    {
        public int TokenIsElevated;
    }

    internal enum TokenInformationClass
    {
        /// <summary>
        /// Mirrors the Windows TOKEN_INFORMATION_CLASS member of the same name, so the number must
        /// stay as it is.
        /// </summary>
        TokenElevation = 20
    }

    /// <summary>
    /// Every field is pointer-sized, so the struct has the same size and offsets as the native
    /// process basic information block in both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ProcessBasicInformation
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    /// <summary>
    /// Mirrors the native PROCESS_INFORMATION that process creation fills: two handles first, then
    /// the process and thread ids.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ProcessInformation
    {
        public IntPtr Process;
        public IntPtr Thread;
        public int ProcessId;
        public int ThreadId;
    }

    /// <summary>
    /// Mirrors the shell PROPERTYKEY: a format GUID plus a property id within that format.
    /// </summary>
    internal struct ShortcutPropertyKey
    {
        public Guid FormatId;
        public uint PropertyId;
    }

    /// <summary>
    /// Mirrors the PROPVARIANT layout used by shell property stores: the variant type tag at offset
    /// 0 and the value pointer at offset 8. The total is fixed at 24 bytes so native code that
    /// reads a whole variant stays inside the struct.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct ShortcutPropertyValue
    {
        [FieldOffset(0)]
        public ushort Type;
        [FieldOffset(8)]
        public IntPtr Pointer;
    }

    /// <summary>
    /// Values mirror the native TOKEN_TYPE and start at 1, so default(TokenType), which is 0, is
    /// not a named member.
    /// </summary>
    internal enum TokenType
    {
        Primary = 1,
        Impersonation = 2
    }

    /// <summary>
    /// Values mirror the native impersonation levels in order, from 0 for Anonymous to 3 for
    /// Delegation.
    /// </summary>
    internal enum SecurityImpersonationLevel
    {
        Anonymous = 0,
        Identification = 1,
        Impersonation = 2,
        Delegation = 3
    }

    internal enum GalrinorInstallScope
    {
        User = 0,
        /// <summary>
        /// Alias of User with the same value 0, so CurrentUser == User is true and either name may
        /// appear when the value is printed.
        /// </summary>
        CurrentUser = User,
        System = 1
    }

    internal enum RunningIdeInstallerWaitResult
    {
        /// <summary>
        /// Being 0, a default-initialized result reads as NotFound.
        /// </summary>
        NotFound = 0,
        Completed = 1,
        TimedOut = 2
    }

    /// <summary>
    /// Fixed names, ids and signer subjects of the product. Legacy* and Target* constants sit side
    /// by side, one set for each IDE layout.
    /// </summary>
    internal static class InstallerIdentity
    {
        public const string IdeAumid = "IxvonexCloud.GalrinorCN";
        public const string IdeRegValueName = "GalrinorCN";
        public const string IdeMutexName = "GalrinorCN";
        public const string GalrinorApplicationId = "com.qodercn.app";
        public const string LegacySharedLauncherDirectory = "";
        public const string LegacySharedLauncherFileName = "Galrinor CN Launcher.exe";
        public const string GalrinorRegistryKey = "f160a86b-5726-553b-9fff-d78743c4373f";
        public const string SignerSubject = "CN=\"Example Vendor Computing Co., Ltd.\", O=\"Example Vendor Computing Co., Ltd.\", L=Example City, S=Example Province, C=CN, SERIALNUMBER=000000000000000000, OID.2.5.4.15=Private Organization, OID.1.3.6.1.4.1.311.60.2.1.1=Example District, OID.1.3.6.1.4.1.311.60.2.1.2=Example Province, OID.1.3.6.1.4.1.311.60.2.1.3=CN";
        public const string IdeAlternateSignerSubject = "CN=SAMPLE PUBLISHER PRIVATE LIMITED, O=SAMPLE PUBLISHER PRIVATE LIMITED, L=Example Town, S=Example Town, C=SG, OID.1.3.6.1.4.1.311.60.2.1.3=SG, SERIALNUMBER=000000000X, OID.2.5.4.15=Private Organization";
        public const string ReleaseHost = "ide-releases.example";
        public const string ReleasePath = "/galrinor/release/lastest/";
        public const string LegacyIdeProductName = "Galrinor CN";
        public const string TargetIdeProductName = "Galrinor CN IDE";
        public const string IdeDownloadPageUrl = "https://downloads.example/download#ide";
        public const string AppDownloadPageUrl = "https://downloads.example/download";
        public const string AppExecutableFileName = "Galrinor CN.exe";
        public const string AppUninstallerFileName = "Uninstall Galrinor CN.exe";
        public const string AppDisplayNamePrefix = "Galrinor CN";
        public const string InstallerDataRootFolderName = "Galrinor CN";
        public const string InstallerScratchFolderName = "Galrinor CN Installer";
        public const string WindowsLauncherDirectory = @"Galrinor CN\Galrinor CN Launcher";
        public const string WindowsLauncherFileName = "Galrinor CN Launcher.exe";
        public const string LegacyIdeExecutableFileName = "GalrinorCN.exe";
        public const string LegacyIdeUninstallerFileName = "Uninstall GalrinorCN.exe";
        public const string LegacyIdeInstallFolderName = "GalrinorCN";
        public const string TargetIdeExecutableFileName = "Galrinor CN IDE.exe";
        public const string TargetIdeProcessName = "Galrinor CN IDE";
        public const string TargetIdeInstallFolderName = "Galrinor CN IDE";
        /// <summary>
        /// There is one app id for each architecture and install scope, four in all; the installer
        /// file names below exist only for x64.
        /// </summary>
        public const string X64UserAppId = "{5D8EA147-6C69-472E-B958-C37C7EFE95A2}";
        public const string X64SystemAppId = "{BC6ADD90-08CA-4DB6-BA20-880304768E9F}";
        public const string Arm64UserAppId = "{D6034E22-CEE5-4F1E-8DBF-4AC6557EDE65}";
        public const string Arm64SystemAppId = "{72D967DC-8E46-405A-BF72-8D5F161D6A67}";
        public const string X64UserInstallerFileName = "GalrinorCNIDEUserSetup-x64.exe";
        public const string X64SystemInstallerFileName = "GalrinorCNIDESetup-x64.exe";
    }

    /// <summary>
    /// Codes fall into separate numeric bands (0–3, 10, 20–27, 30–31, 40–42), and every value is
    /// distinct, so each outcome can be told apart by number alone.
    /// </summary>
    internal static class InstallerExitCodes
    {
        public const int Success = 0;
        public const int MigrationCompleted = 1;
        public const int ReplacementPrepared = 2;
        public const int ReplacementRecovered = 3;
        public const int Cancelled = 10;
        public const int AmbiguousIde = 20;
        public const int IdentityInvalid = 21;
        public const int ArtifactUnavailable = 22;
        public const int IdeInstallerFailed = 23;
        public const int HealthCheckFailed = 24;
        public const int LegacyNameOccupied = 25;
        public const int PermissionDenied = 26;
        public const int ArchitectureUnsupported = 27;
        public const int ShortcutAbsent = 30;
        public const int ShortcutForeign = 31;
        public const int SystemProcessTimeout = 40;
        public const int SystemConnectorRestarting = 41;
        public const int SystemOtherSession = 42;
    }

    /// <summary>
    /// Disposable, so whoever receives an enumerated instance should dispose it. WaitForExit
    /// returns nothing, so it does not report whether the process ended in time.
    /// </summary>
    internal interface ISystemUpdateProcess : IDisposable
    {
        string Identity { get; }
        bool IsCurrentSession { get; }
        bool IsConnector { get; }
        void RequestExit(bool force);
        void WaitForExit(int milliseconds);
    }

    internal interface IApplicationStopProcess
    {
        int Id { get; }
        /// <summary>
        /// Nullable, so an implementation can report that the start time is unknown.
        /// </summary>
        long? StartedAtUtcTicks { get; }
        bool IsConnector { get; }
        bool HasExited { get; }
        void Kill();
        /// <summary>
        /// Both CloseMainWindow and WaitForExit return bool, so a caller can tell whether the close
        /// request was sent and whether the process ended within the wait.
        /// </summary>
        bool CloseMainWindow();
        bool WaitForExit(int milliseconds);
    }

    /// <summary>
    /// Enumeration, sleeping and elapsed time all go through this interface, so a polling loop can
    /// be driven by a substitute implementation instead of the real clock. Enumerate also hands
    /// back an unknown flag alongside the array.
    /// </summary>
    internal interface ISystemUpdateProcessEnvironment
    {
        ISystemUpdateProcess[] Enumerate(out bool unknown);
        void Sleep(int milliseconds);
        long ElapsedMilliseconds { get; }
    }
}
