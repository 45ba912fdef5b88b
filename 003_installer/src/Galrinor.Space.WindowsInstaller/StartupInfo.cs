/*
 * Managed layout of the Win32 STARTUPINFOW structure for platform invoke. The sequential layout
 * and Unicode strings keep the field order and widths of the native struct, whose Size field is
 * expected to hold the marshalled size of this struct.
 */
using System;
using System.Runtime.InteropServices;

namespace Galrinor.Space.WindowsInstaller {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct StartupInfo {
        public int Size;
        public string Reserved;
        public string Desktop;
        public string Title;
        public int X;
        public int Y;
        public int XSize;
        public int YSize;
        public int XCountChars;
        public int YCountChars;
        public int FillAttribute;
        public int Flags;
        public short ShowWindow;
        public short Reserved2;
        public IntPtr Reserved2Pointer;
        public IntPtr StandardInput;
        public IntPtr StandardOutput;
        public IntPtr StandardError;
    }
}
