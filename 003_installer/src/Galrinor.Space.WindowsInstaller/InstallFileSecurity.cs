/*
 * Opens an existing file or directory as a handle without following a reparse point, and refuses
 * it when it is a reparse point or a file with more than one hard link. Read then returns the
 * object's security descriptor as bytes, and WriteOwnDacl applies only the DACL part of a given
 * descriptor to that same handle. The handle lives from the constructor until Dispose. WRITE_DAC
 * is requested only when writable is true, so WriteOwnDacl needs an instance built with writable
 * set.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;

namespace Galrinor.Space.WindowsInstaller
{
    internal sealed class InstallFileSecurity : IDisposable
    {
        private const UInt32 READ_CONTROL = 0x00020000;
        private const UInt32 WRITE_DAC = 0x00040000;
        private const UInt32 FILE_SHARE_ALL = 0x00000003;
        private const UInt32 OPEN_EXISTING = 3;
        private const UInt32 FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const UInt32 FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const UInt32 FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const UInt32 FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
        private const Int32 SE_FILE_OBJECT = 1;
        private const UInt32 SECURITY_INFORMATION = 0x00000017;
        private const UInt32 DACL_SECURITY_INFORMATION = 0x00000004;
        private const UInt32 ERROR_SUCCESS = 0;
        /// <summary>
        /// Upper bound of 1048576 bytes (1 MiB) on a descriptor length that Read will copy; it is
        /// checked before the managed array is allocated.
        /// </summary>
        private const UInt32 MaximumDescriptorBytes = 1048576;

        private readonly SafeFileHandle handle;
        internal readonly bool IsDirectory;

        internal InstallFileSecurity(String path, Boolean writable)
        {
            // Backup semantics lets CreateFile open directories as well as files. Opening the
            // reparse point itself, rather than its target, lets the attribute check below see the
            // link.
            handle = CreateFile(
                ApplicationCopyFileSystem.Extended(path),
                READ_CONTROL | (writable ? WRITE_DAC : 0), FILE_SHARE_ALL,
                IntPtr.Zero, OPEN_EXISTING,
                FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                // The Win32 error is read first, so the exception reports the CreateFile failure;
                // only then is the invalid handle disposed.
                Int32 error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }
            try
            {
                FileInformation information;
                if (!GetFileInformationByHandle(handle, out information))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                IsDirectory = (information.Attributes & FILE_ATTRIBUTE_DIRECTORY) != 0;
                // Any reparse point fails, and a non-directory must have exactly one link. A file
                // with Links of 2 throws linked_path, while a directory passes whatever its link
                // count.
                if ((information.Attributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0
                    || (!IsDirectory && information.Links != 1))
                {
                    throw new SandboxAccessFailure("linked_path");
                }
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// GetSecurityInfo allocates one descriptor block, and the owner, group, dacl and sacl
        /// pointers refer into it, so only descriptor is freed. That happens in the finally block
        /// even when the length check throws. A length of 0 or one above 1 MiB raises
        /// invalid_descriptor instead of copying.
        /// </summary>
        internal Byte[] Read()
        {
            IntPtr owner, group, dacl, sacl, descriptor;
            UInt32 status = GetSecurityInfo(handle, SE_FILE_OBJECT, SECURITY_INFORMATION,
                out owner, out group, out dacl, out sacl, out descriptor);
            if (status != ERROR_SUCCESS)
            {
                throw new Win32Exception((Int32)status);
            }
            try
            {
                UInt32 length = GetSecurityDescriptorLength(descriptor);
                if (length == 0 || length > MaximumDescriptorBytes)
                {
                    throw new SandboxAccessFailure("invalid_descriptor");
                }
                Byte[] bytes = new Byte[(Int32)length];
                Marshal.Copy(descriptor, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                LocalFree(descriptor);
            }
        }

        /// <summary>
        /// Parses the descriptor bytes and, when the DACL is marked auto-inherited, adds the
        /// auto-inherit-required control flag before re-serializing. Only the DACL section is
        /// passed to NtSetSecurityObject, so owner, group and SACL in the input are not applied. A
        /// negative NTSTATUS is converted to a Win32 error code for the exception.
        /// </summary>
        internal void WriteOwnDacl(Byte[] descriptor)
        {
            RawSecurityDescriptor security = new RawSecurityDescriptor(descriptor, 0);
            if ((security.ControlFlags & ControlFlags.DiscretionaryAclAutoInherited) != 0)
            {
                security.SetFlags(security.ControlFlags | ControlFlags.DiscretionaryAclAutoInheritRequired);
            }
            Byte[] ownDacl = new Byte[security.BinaryLength];
            security.GetBinaryForm(ownDacl, 0);
            Int32 status = NtSetSecurityObject(handle, DACL_SECURITY_INFORMATION, ownDacl);
            if (status < 0)
            {
                throw new Win32Exception((Int32)RtlNtStatusToDosError(status));
            }
        }

        public void Dispose()
        {
            handle.Dispose();
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            String name, UInt32 access, UInt32 share, IntPtr security,
            UInt32 creation, UInt32 flags, IntPtr template);

        /// <summary>
        /// Field order follows BY_HANDLE_FILE_INFORMATION as filled by GetFileInformationByHandle;
        /// only Attributes and Links are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation
        {
            internal UInt32 Attributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Created;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
            internal System.Runtime.InteropServices.ComTypes.FILETIME Written;
            internal UInt32 Volume;
            internal UInt32 SizeHigh;
            internal UInt32 SizeLow;
            internal UInt32 Links;
            internal UInt32 IndexHigh;
            internal UInt32 IndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean GetFileInformationByHandle(
            SafeFileHandle file, out FileInformation info);

        [DllImport("advapi32.dll")]
        private static extern UInt32 GetSecurityInfo(
            SafeFileHandle handle, Int32 type, UInt32 flags,
            out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl,
            out IntPtr descriptor);

        [DllImport("ntdll.dll")]
        private static extern Int32 NtSetSecurityObject(
            SafeFileHandle handle, UInt32 flags, Byte[] descriptor);

        [DllImport("ntdll.dll")]
        private static extern UInt32 RtlNtStatusToDosError(Int32 status);

        [DllImport("advapi32.dll")]
        private static extern UInt32 GetSecurityDescriptorLength(IntPtr descriptor);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr pointer);
    }
}
