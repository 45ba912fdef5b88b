/*
 * Shared definitions for the Windows installer: process exit codes, the kinds of feedback failure,
 * the constants that fix product names, folders, registry keys and download locations, and managed
 * mirrors of native Win32 structures for P/Invoke. None of it holds state or runs code. The
 * feedback code in this document builds its log and diagnostics paths from the InstallerIdentity
 * folder names. It also turns each feedback failure kind into a localized error message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Galrinor.Space.WindowsInstaller {
    /// <summary>
    /// Process exit codes fall into bands: 0–3 for completed outcomes, 10 for cancellation, 20–27
    /// for install failures, 30–31 for shortcut states and 40–42 for system-level conditions.
    /// Values are part of the contract with whatever reads the exit code, so existing numbers must
    /// not be renumbered. The feedback UI returns Success whether it showed the dialog or found
    /// another instance already open.
    /// </summary>
    internal static class InstallerExitCodes {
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
    /// Chooses the localized error text after a failed feedback submission: Validation maps to
    /// "feedbackValidation", Network to "feedbackNetwork", and Server, like a failure that carries
    /// no kind, to "feedbackServer".
    /// </summary>
    internal enum InstallerFeedbackFailureKind {
        Validation,
        Network,
        Server
    }

    /// <summary>
    /// Product identity constants, kept as compile-time strings so every part of the installer
    /// resolves the same names. InstallerDataRootFolderName and InstallerScratchFolderName are
    /// combined under the application-data folders to locate installer logs. The signer subjects
    /// are full X.500 distinguished-name strings, and the four App IDs are brace-wrapped GUID
    /// strings, one for each pairing of architecture and user or system scope.
    /// </summary>
    internal static class InstallerIdentity {
        public const string IdeAumid = "IxvonexCloud.GalrinorCN";
        public const string IdeRegValueName = "GalrinorCN";
        public const string IdeMutexName = "GalrinorCN";
        public const string GalrinorApplicationId = "com.qodercn.app";
        public const string LegacySharedLauncherDirectory = "";
        public const string LegacySharedLauncherFileName = "Galrinor CN Launcher.exe";
        public const string GalrinorRegistryKey = "f160a86b-5726-553b-9fff-d78743c4373f";
        public const string SignerSubject = "CN=\"Ixvonex Cloud Computing Co., Ltd.\", O=\"Ixvonex Cloud Computing Co., Ltd.\", L=杭州市, S=浙江省, C=CN, SERIALNUMBER=91330106673959654P, OID.2.5.4.15=Private Organization, OID.1.3.6.1.4.1.311.60.2.1.1=西湖区, OID.1.3.6.1.4.1.311.60.2.1.2=浙江省, OID.1.3.6.1.4.1.311.60.2.1.3=CN";
        public const string IdeAlternateSignerSubject = "CN=SAMPLE PUBLISHING PRIVATE LIMITED, O=SAMPLE PUBLISHING PRIVATE LIMITED, L=Singapore, S=Singapore, C=SG, OID.1.3.6.1.4.1.311.60.2.1.3=SG, SERIALNUMBER=200000000Z, OID.2.5.4.15=Private Organization";
        public const string ReleaseHost = "galrinor-ide-cn.downloads.example";
        public const string ReleasePath = "/galrinor/release/lastest/";
        public const string LegacyIdeProductName = "Galrinor CN";
        public const string TargetIdeProductName = "Galrinor CN IDE";
        public const string IdeDownloadPageUrl = "https://galrinor.example/download#ide";
        public const string AppDownloadPageUrl = "https://galrinor.example/download";
        public const string AppExecutableFileName = "Galrinor CN.exe";
        public const string AppUninstallerFileName = "Uninstall Galrinor CN.exe";
        public const string AppDisplayNamePrefix = "Galrinor CN";
        public const string InstallerDataRootFolderName = "Galrinor CN";
        public const string InstallerScratchFolderName = "Galrinor CN Installer";
        public const string WindowsLauncherDirectory = "Galrinor CN\\Galrinor CN Launcher";
        public const string WindowsLauncherFileName = "Galrinor CN Launcher.exe";
        public const string LegacyIdeExecutableFileName = "GalrinorCN.exe";
        public const string LegacyIdeUninstallerFileName = "Uninstall GalrinorCN.exe";
        public const string LegacyIdeInstallFolderName = "GalrinorCN";
        public const string TargetIdeExecutableFileName = "Galrinor CN IDE.exe";
        public const string TargetIdeProcessName = "Galrinor CN IDE";
        public const string TargetIdeInstallFolderName = "Galrinor CN IDE";
        public const string X64UserAppId = "{5D8EA147-6C69-472E-B958-C37C7EFE95A2}";
        public const string X64SystemAppId = "{BC6ADD90-08CA-4DB6-BA20-880304768E9F}";
        public const string Arm64UserAppId = "{D6034E22-CEE5-4F1E-8DBF-4AC6557EDE65}";
        public const string Arm64SystemAppId = "{72D967DC-8E46-405A-BF72-8D5F161D6A67}";
        public const string X64UserInstallerFileName = "GalrinorCNIDEUserSetup-x64.exe";
        public const string X64SystemInstallerFileName = "GalrinorCNIDESetup-x64.exe";
    }

    /// <summary>
    /// Bit values match the Win32 FILE_ATTRIBUTE_* constants, so raw attribute words from native
    /// calls can be tested with bitwise AND; [Flags] allows combinations such as Directory |
    /// ReparsePoint (0x410).
    /// </summary>
    [Flags]
    internal enum NativeFileAttributes : uint {
        Normal = 0x80,
        Directory = 0x10,
        ReparsePoint = 0x400
    }

    /// <summary>
    /// Sequential layout mirroring WIN32_FIND_DATAW. CharSet.Unicode makes the two ByValTStr
    /// buffers marshal as fixed UTF-16 arrays of 260 (MAX_PATH) and 14 characters, so field order
    /// and sizes must not change. The full file size is (FileSizeHigh &lt;&lt; 32) | FileSizeLow.
    /// </summary>
    [StructLayout(
        LayoutKind.Sequential,
        CharSet = CharSet.Unicode
    )]
    internal struct NativeFindData {
        public NativeFileAttributes FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint Reserved0;
        public uint Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string AlternateFileName;
    }

    /// <summary>
    /// Values match the Win32 TOKEN_TYPE enumeration, which starts at 1, so Impersonation is 2.
    /// </summary>
    internal enum TokenType {
        Primary = 1,
        Impersonation
    }

    /// <summary>
    /// Values match SECURITY_IMPERSONATION_LEVEL, from 0 (Anonymous) to 3 (Delegation).
    /// </summary>
    internal enum SecurityImpersonationLevel {
        Anonymous,
        Identification,
        Impersonation,
        Delegation
    }

    /// <summary>
    /// Only TokenElevation is declared; its value 20 is its position in the Win32
    /// TOKEN_INFORMATION_CLASS enumeration.
    /// </summary>
    internal enum TokenInformationClass {
        TokenElevation = 20
    }

    /// <summary>
    /// Receives the TOKEN_ELEVATION result, in which any nonzero TokenIsElevated means the token is
    /// elevated.
    /// </summary>
    internal struct TokenElevation {
        public int TokenIsElevated;
    }

    /// <summary>
    /// Mirrors PROCESS_INFORMATION as filled in by process creation. Process and Thread are native
    /// handles that the receiver must close.
    /// </summary>
    internal struct ProcessInformation {
        public IntPtr Process;
        public IntPtr Thread;
        public int ProcessId;
        public int ThreadId;
    }

    /// <summary>
    /// Mirrors PROCESS_BASIC_INFORMATION. Every field is pointer-sized, so the layout, including
    /// the padding after the 32-bit status and priority values, matches in both 32-bit and 64-bit
    /// processes. InheritedFromUniqueProcessId holds the parent process id.
    /// </summary>
    internal struct ProcessBasicInformation {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }
}
