/*
 * Command-line entry point that either prints one of two fixed SHA-256 hex strings or checks a
 * list of files against a reference file's signer. In verify mode, paths come from two environment
 * variables. AuthenticodeVerifier checks the reference first, then each candidate in order, and
 * the first failure ends the run. The exit code gives the outcome: 0 for success, 64 for a bad
 * invocation, 65 for a reference failure, 66 for a candidate failure and 67 for a signer mismatch,
 * with details on standard error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace Galrinor.Space.WindowsFastUpdate
{
    internal static class TrustAnchorProgram
    {
        private const string CatalogSha256 = "c48e9404e7785c4ddf7656e17c5b77b8a448a8eb9dd712f0356ebfc783f9ae3c";

        private const string ManifestSha256 = "78fa1f81606e2672ecfc0dab8bc010da31d76b177b96ccf8fea40bfe4bf5b4de";

        private static int Main(string[] arguments)
        {
            // Exactly one flag is accepted, and any other count is a usage error.
            if (arguments.Length != 1)
            {
                return 64;
            }

            if (string.Equals(arguments[0], "--catalog-sha256", StringComparison.Ordinal))
            {
                Console.Out.WriteLine(CatalogSha256);
                return 0;
            }

            if (string.Equals(arguments[0], "--manifest-sha256", StringComparison.Ordinal))
            {
                Console.Out.WriteLine(ManifestSha256);
                return 0;
            }

            if (!string.Equals(arguments[0], "--verify-authenticode", StringComparison.Ordinal))
            {
                return 64;
            }

            string referencePath = Environment.GetEnvironmentVariable("GALRINOR_UPDATE_REFERENCE_PATH");
            string candidateList = Environment.GetEnvironmentVariable("GALRINOR_UPDATE_CANDIDATE_PATHS");
            if (string.IsNullOrWhiteSpace(referencePath) || string.IsNullOrWhiteSpace(candidateList))
            {
                return 64;
            }

            // Empty lines are dropped, so "a\n\nb" gives two paths; one to eight paths are
            // allowed.
            string[] candidatePaths = candidateList.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (candidatePaths.Length == 0 || candidatePaths.Length > 8)
            {
                return 64;
            }

            // The reference's signer subject becomes the value that every candidate must match
            // exactly.
            if (!AuthenticodeVerifier.TryGetTrustedSignerSubject(referencePath, out var expectedSigner, out var referenceStatus))
            {
                // The status is printed as eight uppercase hex digits for diagnosis.
                Console.Error.WriteLine("reference_untrusted:status=0x" + referenceStatus.ToString("X8", CultureInfo.InvariantCulture));
                return 65;
            }

            for (int index = 0; index < candidatePaths.Length; index += 1)
            {
                if (!AuthenticodeVerifier.TryGetTrustedSignerSubject(candidatePaths[index], out var candidateSigner, out var candidateStatus))
                {
                    Console.Error.WriteLine("candidate_untrusted:index=" + index.ToString(CultureInfo.InvariantCulture) + ":status=0x" + candidateStatus.ToString("X8", CultureInfo.InvariantCulture));
                    return 66;
                }

                // Ordinal comparison means subjects that differ only in case count as a mismatch.
                if (!string.Equals(candidateSigner, expectedSigner, StringComparison.Ordinal))
                {
                    Console.Error.WriteLine("signer_mismatch:index=" + index.ToString(CultureInfo.InvariantCulture));
                    return 67;
                }
            }

            // Reached only when every candidate passed both checks.
            return 0;
        }
    }
}
