/*
 * Fetches an installer executable described by a manifest entry into an artifact directory and
 * returns its path. The entry is validated first. An existing copy is reused only when its length
 * and SHA-256 match. Otherwise the body is streamed into a "<name>.download" file while it is
 * hashed, and that file is renamed to the final name once size and digest agree. The cancellation
 * callback is polled before the request, after every chunk and before the rename, and every
 * failure surfaces as InstallerFailureException.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Galrinor.Space.WindowsInstaller
{
    internal sealed class ArtifactDownloader
    {
        private const int ChunkBytes = 80 * 1024;
        private const long ProgressStepBytes = 256 * 1024;

        public string Download(IdeArtifactManifest artifact, InstallerTransaction transaction, Action<long, long> progress, Func<bool> cancelled)
        {
            return Download(artifact, transaction.ArtifactDirectory, progress, cancelled);
        }

        internal string Download(IdeArtifactManifest artifact, string artifactDirectory, Action<long, long> progress, Func<bool> cancelled)
        {
            Uri url;
            // The file name may contain only letters, digits, dot, underscore and hyphen and must
            // end in .exe, so it cannot carry a directory separator. The digest must be exactly 64
            // lowercase hex characters because it is later compared ordinally with the lowercase
            // output of Hex.
            if (artifact == null || artifact.size <= 0 || artifact.fileName == null ||
                !Regex.IsMatch(artifact.fileName, @"^[A-Za-z0-9._-]+\.exe$") || !Regex.IsMatch(artifact.sha256 ?? "", "^[0-9a-f]{64}$") ||
                !Uri.TryCreate(artifact.url, UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
            {
                throw new InstallerFailureException(InstallerExitCodes.ArtifactUnavailable, "artifactUnavailable");
            }
            string final = Path.Combine(artifactDirectory, artifact.fileName);
            string partial = final + ".download";
            try
            {
                Directory.CreateDirectory(artifactDirectory);
                // File.Move fails when the destination exists, so a stale or mismatched copy is
                // deleted here before downloading.
                if (File.Exists(final))
                {
                    if (new FileInfo(final).Length == artifact.size && Digest(final) == artifact.sha256)
                    {
                        progress(artifact.size, artifact.size);
                        return final;
                    }
                    File.Delete(final);
                }
            }
            catch (Exception error)
            {
                throw new InstallerFailureException(InstallerExitCodes.ArtifactUnavailable, "storageUnavailable", error);
            }
            if (cancelled())
            {
                throw new InstallerFailureException(InstallerExitCodes.Cancelled, "cancelled");
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // GetResponse throws WebException for error statuses; this check also turns
                    // any other non-200 success code into a failure.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new InstallerFailureException(InstallerExitCodes.ArtifactUnavailable, "artifactUnavailable");
                    }
                    // ContentLength is -1 when the server sends no length, so the size is checked
                    // here only when it is known; the read loop enforces it either way.
                    if (response.ContentLength >= 0 && response.ContentLength != artifact.size)
                    {
                        throw new InstallerFailureException(InstallerExitCodes.ArtifactUnavailable, "artifactInvalid");
                    }
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (SHA256 sha = SHA256.Create())
                    {
                        progress(0, artifact.size);
                        byte[] buffer = new byte[ChunkBytes];
                        long received = 0, reported = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            received += read;
                            // Stops as soon as the body exceeds the expected size, before the
                            // extra bytes are hashed or written.
                            if (received > artifact.size)
                            {
                                throw new InstallerFailureException(InstallerExitCodes.ArtifactUnavailable, "artifactInvalid");
                            }
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            output.Write(buffer, 0, read);
                            if (cancelled())
                            {
                                request.Abort();
                                throw new InstallerFailureException(InstallerExitCodes.Cancelled, "cancelled");
                            }
                            // Progress is reported at most once per 256 KiB. With full 80 KiB
                            // chunks the first report comes after the fourth chunk, at 327680
                            // bytes, since three chunks give only 245760.
                            if (received - reported >= ProgressStepBytes)
                            {
                                reported = received;
                                progress(received, artifact.size);
                            }
                        }
                        sha.TransformFinalBlock(buffer, 0, 0);
                        if (received != artifact.size || Hex(sha.Hash) != artifact.sha256)
                        {
                            throw new InstallerFailureException(InstallerExitCodes.ArtifactUnavailable, "artifactInvalid");
                        }
                    }
                }
                if (cancelled())
                {
                    throw new InstallerFailureException(InstallerExitCodes.Cancelled, "cancelled");
                }
                // The rename happens only after the output stream is closed and its length and
                // digest are verified, so this method renames only a verified file to final.
                File.Move(partial, final);
                progress(artifact.size, artifact.size);
                return final;
            }
            catch (Exception error)
            {
                // Any failure, including cancellation, removes the partial file. A delete error is
                // ignored so that the original error is still the one reported.
                try
                {
                    File.Delete(partial);
                }
                catch (Exception)
                {
                }
                // Errors that already carry an exit code pass through unchanged. Network errors
                // map to artifactUnavailable, and all others, such as file I/O, map to
                // storageUnavailable.
                if (error is InstallerFailureException)
                {
                    throw;
                }
                throw new InstallerFailureException(InstallerExitCodes.ArtifactUnavailable, error is WebException ? "artifactUnavailable" : "storageUnavailable", error);
            }
        }

        private static string Digest(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Example: bytes 0xAB, 0x01 become "AB-01" from BitConverter, then "ab01".
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
