using System;

namespace Galrinor.Space.WindowsInstaller
{
    internal static class AuthenticodeVerifier
    {
        /// <summary>
        /// 文件须有受信任的 Authenticode 签名，且签名者为预期主体之一（与快速更新信任锚同一校验）。
        /// </summary>
        public static bool IsTrustedFile(string path, params string[] expectedSignerSubjects)
        {
            try
            {
                string signer;
                uint status;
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
