/*
 * Reads another process's command line from its memory. It opens the process with limited-query
 * and memory-read rights and requires the same WOW64 status as the current process. It then gets
 * the PEB address via NtQueryInformationProcess, follows the process-parameters pointer and reads
 * the CommandLine UNICODE_STRING and its UTF-16 buffer. All offsets are chosen from the current
 * process's IntPtr.Size, which is why matching bitness is checked first. Every failure, including
 * any exception, yields null, and the handle is closed in finally.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class ProcessCommandLineReader
    {
        private const int ProcessParametersOffset64 = 0x20;
        private const int ProcessParametersOffset32 = 0x10;
        private const int CommandLineOffset64 = 0x70;
        private const int CommandLineOffset32 = 0x40;
        private const int UnicodeStringSize64 = 0x10;
        private const int UnicodeStringSize32 = 0x08;
        private const int MaximumCommandLineBytes = 65536;

        public static string TryRead(int processId)
        {
            const uint ProcessQueryLimitedInformation = 0x1000;
            const uint ProcessVirtualMemoryRead = 0x0010;
            IntPtr processHandle = NativeMethods.OpenProcess(
                ProcessQueryLimitedInformation | ProcessVirtualMemoryRead, false, processId);
            if (processHandle == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                // The offsets below assume the target's pointer size equals this process's. A
                // target with a different WOW64 status has a different layout, so it is refused.
                if (!HasSameBitness(processHandle))
                {
                    return null;
                }
                IntPtr peb = TryReadProcessEnvironmentBlock(processHandle);
                if (peb == IntPtr.Zero)
                {
                    return null;
                }
                // The bitness check makes the current process's pointer size also valid for the
                // target.
                bool sixtyFourBit = IntPtr.Size == 8;
                IntPtr parameters = ReadPointer(
                    processHandle, Offset(peb, sixtyFourBit ? ProcessParametersOffset64 : ProcessParametersOffset32));
                if (parameters == IntPtr.Zero)
                {
                    return null;
                }
                byte[] unicode = ReadBytes(
                    processHandle, Offset(parameters, sixtyFourBit ? CommandLineOffset64 : CommandLineOffset32),
                    sixtyFourBit ? UnicodeStringSize64 : UnicodeStringSize32);
                if (unicode == null)
                {
                    return null;
                }
                // The first 16-bit field is the length in bytes, not characters: 24 bytes decode
                // to 12 UTF-16 characters. An empty command line (length 0) returns null.
                int length = BitConverter.ToUInt16(unicode, 0);
                if (length <= 0 || length > MaximumCommandLineBytes)
                {
                    return null;
                }
                // The buffer pointer follows the two 16-bit length fields, padded to pointer
                // alignment: offset 8 on 64-bit and 4 on 32-bit.
                IntPtr stringAddress = sixtyFourBit
                    ? new IntPtr(BitConverter.ToInt64(unicode, 8))
                    : new IntPtr(BitConverter.ToInt32(unicode, 4));
                if (stringAddress == IntPtr.Zero)
                {
                    return null;
                }
                byte[] bytes = ReadBytes(processHandle, stringAddress, length);
                return bytes == null ? null : Encoding.Unicode.GetString(bytes);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                NativeMethods.CloseHandle(processHandle);
            }
        }

        /// <summary>
        /// Both IsWow64Process calls must succeed; a failure on either one is treated as a
        /// mismatch.
        /// </summary>
        private static bool HasSameBitness(IntPtr processHandle)
        {
            bool targetWow64;
            if (!NativeMethods.IsWow64Process(processHandle, out targetWow64))
            {
                return false;
            }
            bool currentWow64;
            if (!NativeMethods.IsWow64Process(NativeMethods.GetCurrentProcess(), out currentWow64))
            {
                return false;
            }
            return targetWow64 == currentWow64;
        }

        /// <summary>
        /// Information class 0 asks for the basic information block. Any nonzero NTSTATUS is mapped
        /// to IntPtr.Zero, which the caller treats as failure.
        /// </summary>
        private static IntPtr TryReadProcessEnvironmentBlock(IntPtr processHandle)
        {
            ProcessBasicInformation basicInformation = new ProcessBasicInformation();
            int status = NativeMethods.NtQueryInformationProcess(
                processHandle, 0, ref basicInformation,
                Marshal.SizeOf(typeof(ProcessBasicInformation)), IntPtr.Zero);
            if (status != 0)
            {
                return IntPtr.Zero;
            }
            return basicInformation.PebBaseAddress;
        }

        private static IntPtr ReadPointer(IntPtr processHandle, IntPtr address)
        {
            byte[] bytes = ReadBytes(processHandle, address, IntPtr.Size);
            if (bytes == null)
            {
                return IntPtr.Zero;
            }
            return IntPtr.Size == 8
                ? new IntPtr(BitConverter.ToInt64(bytes, 0))
                : new IntPtr(BitConverter.ToInt32(bytes, 0));
        }

        /// <summary>
        /// A partial read counts as failure, so callers never see a buffer only partly filled from
        /// the target.
        /// </summary>
        private static byte[] ReadBytes(IntPtr processHandle, IntPtr address, int size)
        {
            byte[] bytes = new byte[size];
            IntPtr bytesRead;
            if (!NativeMethods.ReadProcessMemory(processHandle, address, bytes, new IntPtr(size), out bytesRead))
            {
                return null;
            }
            if (bytesRead.ToInt64() != size)
            {
                return null;
            }
            return bytes;
        }

        /// <summary>
        /// Pointer arithmetic is done in the current pointer width: Int64 on 64-bit, Int32 on
        /// 32-bit.
        /// </summary>
        private static IntPtr Offset(IntPtr address, int offset)
        {
            return IntPtr.Size == 8
                ? new IntPtr(address.ToInt64() + offset)
                : new IntPtr(address.ToInt32() + offset);
        }
    }
}
