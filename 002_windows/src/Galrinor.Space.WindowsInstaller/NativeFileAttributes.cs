/*
 * Bit flags for Win32 file attributes, combined and tested with bitwise operators.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using WinForms = global::System.Windows.Forms;
using Drawing = global::System.Drawing;

namespace Galrinor.Space.WindowsInstaller
{
    /// <summary>
    /// The values match the Win32 FILE_ATTRIBUTE constants of the same names.
    /// </summary>
    [Flags]
    internal enum NativeFileAttributes : uint
    {
        Normal = 0x00000080,
        Directory = 0x00000010,
        ReparsePoint = 0x00000400
    }
}
