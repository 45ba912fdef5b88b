/*
 * Checks a file's Authenticode signature through WinVerifyTrust and, when the platform reports it
 * trusted, returns the subject of the certificate embedded in that signature.
 * TryGetTrustedSignerSubject copies a FileInfo record and a WinTrustData record into unmanaged
 * memory and points the second at the first. It then calls WinVerifyTrust, retrying only on two
 * revocation-check statuses. The last status reached is handed back so callers can tell failures
 * apart, and whichever unmanaged blocks were allocated are destroyed and freed on every exit.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace Galrinor.Space.WindowsFastUpdate
{
    internal static class AuthenticodeVerifier
    {
        /// <summary>
        /// With the 150 ms delay below, a file whose check keeps returning a retryable status makes
        /// four calls and waits 3 × 150 = 450 ms in total, because no sleep follows the last
        /// attempt.
        /// </summary>
        private const int TrustVerificationAttempts = 4;
        private const int TrustVerificationRetryDelayMilliseconds = 150;
        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern uint WinVerifyTrust(IntPtr windowHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid actionIdentifier, IntPtr trustData);

        /// <summary>
        /// Returns true only when WinVerifyTrust reports 0 and the signing certificate has a
        /// non-blank subject. trustStatus is 0x80070002 for a blank or missing path, the last
        /// WinVerifyTrust result when trust fails, and 0xFFFFFFFF for a blank subject or any
        /// exception. signerSubject is null on every failure except a blank subject, where it keeps
        /// the blank value.
        /// </summary>
        internal static bool TryGetTrustedSignerSubject(string path, out string signerSubject, out uint trustStatus)
        {
            signerSubject = null;
            trustStatus = unchecked((uint)-1);
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    // HRESULT for ERROR_FILE_NOT_FOUND.
                    trustStatus = 0x80070002;
                    return false;
                }

                FileInfo fileInfo = new FileInfo(path);
                WinTrustData trustData = new WinTrustData();
                IntPtr fileInfoPointer = IntPtr.Zero;
                IntPtr trustDataPointer = IntPtr.Zero;
                try
                {
                    // StructureToPtr also allocates a native copy of the path string, which is why
                    // the finally block calls DestroyStructure before FreeHGlobal.
                    fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
                    Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                    trustData.FileOrCatalogOrBlobOrSgnrOrCert = fileInfoPointer;
                    trustDataPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
                    // WinTrustData is marshalled only after its file pointer is set, because
                    // StructureToPtr copies the field values as they are at that moment.
                    Marshal.StructureToPtr(trustData, trustDataPointer, false);

                    bool trusted = false;
                    for (int attempt = 0; attempt < TrustVerificationAttempts; attempt += 1)
                    {
                        trustStatus = WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, trustDataPointer);
                        if (trustStatus == 0)
                        {
                            trusted = true;
                            break;
                        }

                        // Only retry for plausibly transient CryptoAPI verification
                        // failures. Certificate revocation, expiry, hash mismatch,
                        // and certificate-chain untrusted remain durable failures.
                        if (!IsRetryableTrustStatus(trustStatus))
                        {
                            break;
                        }

                        // A persistent retryable failure therefore returns straight after the
                        // fourth call, with that status.
                        if (attempt + 1 < TrustVerificationAttempts)
                        {
                            Thread.Sleep(TrustVerificationRetryDelayMilliseconds);
                        }
                    }

                    if (!trusted)
                    {
                        return false;
                    }

                    // The subject is read from the certificate embedded in the file's signature,
                    // as a separate step after the WinVerifyTrust check succeeds.
                    using (X509Certificate signingCertificate = X509Certificate.CreateFromSignedFile(path))
                    using (X509Certificate2 certificate = new X509Certificate2(signingCertificate))
                    {
                        signerSubject = certificate.Subject;
                        if (string.IsNullOrWhiteSpace(signerSubject))
                        {
                            trustStatus = unchecked((uint)-1);
                            return false;
                        }

                        return true;
                    }
                }
                finally
                {
                    // Each block is released only if it was allocated, so a failure in the second
                    // AllocHGlobal still frees the first.
                    if (trustDataPointer != IntPtr.Zero)
                    {
                        Marshal.DestroyStructure(trustDataPointer, typeof(WinTrustData));
                        Marshal.FreeHGlobal(trustDataPointer);
                    }

                    if (fileInfoPointer != IntPtr.Zero)
                    {
                        Marshal.DestroyStructure(fileInfoPointer, typeof(FileInfo));
                        Marshal.FreeHGlobal(fileInfoPointer);
                    }
                }
            }
            catch (Exception)
            {
                signerSubject = null;
                trustStatus = unchecked((uint)-1);
                return false;
            }
        }

        /// <summary>
        /// Any other nonzero status ends the retry loop after the first call.
        /// </summary>
        private static bool IsRetryableTrustStatus(uint trustStatus)
        {
            // CRYPT_E_REVOCATION_OFFLINE (0x80092013) and
            // CERT_E_REVOCATION_FAILURE (0x800B010E).
            return trustStatus == 0x80092013 || trustStatus == 0x800B010E;
        }

        /// <summary>
        /// Sequential unmanaged layout with a size, a path, an optional handle and an optional
        /// subject pointer; only the size and the path are filled here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class FileInfo
        {
            public uint StructSize;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;

            public IntPtr FileHandle = IntPtr.Zero;

            public IntPtr KnownSubject = IntPtr.Zero;

            internal FileInfo(string path)
            {
                StructSize = (uint)Marshal.SizeOf(typeof(FileInfo));
                FilePath = path;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustData
        {
            /// <summary>
            /// The size is taken from the marshalled layout, so the native side receives the exact
            /// byte size of this record.
            /// </summary>
            public uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));

            public IntPtr PolicyCallbackData = IntPtr.Zero;

            public IntPtr SipClientData = IntPtr.Zero;

            public uint UiChoice = 2;

            public uint RevocationChecks = 1;

            public uint UnionChoice = 1;

            /// <summary>
            /// This is the only field changed after construction; TryGetTrustedSignerSubject sets
            /// it to the marshalled FileInfo record.
            /// </summary>
            public IntPtr FileOrCatalogOrBlobOrSgnrOrCert = IntPtr.Zero;

            public uint StateAction = 0;

            public IntPtr StateData = IntPtr.Zero;

            public string UrlReference = null;

            public uint ProvFlags = 0x00001000 | 0x00000080;

            public uint UiContext = 0;
        }
    }
}
