/*
 * Enumerations that describe a detected IDE: whether it is installed per user or system-wide, its
 * CPU architecture, the outcome of detection, and whether its folders follow the legacy or target
 * layout.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using WinForms = global::System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Galrinor.Space.WindowsInstaller
{
    internal enum IdeInstallScope
    {
        User = 0,
        System = 1
    }

    internal enum IdeArchitecture
    {
        X64 = 0,
        Arm64 = 1
    }

    internal enum IdeDetectionState
    {
        /// <summary>
        /// Being 0, an unset state reads as NoIde.
        /// </summary>
        NoIde = 0,
        IdeReady = 1,
        IdeMigrationRequired = 2,
        AmbiguousIde = 3,
        IdentityInvalid = 4,
        ScopeConflict = 5,
        ArchitectureUnsupported = 6,
        TargetOccupied = 7
    }

    internal enum IdeLayout
    {
        Legacy = 0,
        Target = 1
    }
}
