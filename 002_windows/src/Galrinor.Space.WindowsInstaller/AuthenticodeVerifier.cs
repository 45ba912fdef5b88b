/*
 * Checks that a file has a trusted Authenticode signature whose signer subject exactly equals one
 * of the expected subjects, answering false instead of throwing.
 */
using System;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class AuthenticodeVerifier
    {
        public static bool IsTrustedFile(string path, params string[] expectedSignerSubjects)
        {
            try
            {
                string signer;
                uint status;
                // Null or empty expected subjects never match; the comparison is ordinal, so case
                // matters.
                return !string.IsNullOrWhiteSpace(path) && expectedSignerSubjects != null &&
                    Galrinor.Space.WindowsFastUpdate.AuthenticodeVerifier.TryGetTrustedSignerSubject(path, out signer, out status) &&
                    Array.Exists(expectedSignerSubjects, subject => !string.IsNullOrEmpty(subject) &&
                        string.Equals(subject, signer, StringComparison.Ordinal));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
