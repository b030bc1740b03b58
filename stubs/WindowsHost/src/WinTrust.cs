// Stand-in for Authenticode (WinVerifyTrust and the signer's certificate): runs `osslsigncode verify`
// against the trusted roots in TORRITIX_TRUSTED_ROOTS (a PEM bundle), else the system bundle.
using System;
using System.Linq;

namespace Torritix.Obviria.Interop
{
    public static class WinTrust
    {
        private const string SYSTEM_ROOTS = "/etc/ssl/certs/ca-certificates.crt";

        /// <summary>
        /// The organisation (O=) of the signer when the file's signature verifies, "" when the
        /// signer names none, null when the file is unsigned or its signature does not verify.
        /// </summary>
        public static string VerifiedSignerOrganization(string file)
        {
            var roots = Environment.GetEnvironmentVariable("TORRITIX_TRUSTED_ROOTS");
            if (string.IsNullOrEmpty(roots))
            {
                roots = SYSTEM_ROOTS;
            }

            string subject = null;
            var exitCode = Tool.Run("osslsigncode", line =>
            {
                // The first subject printed is the signer's, e.g. "/CN=Torritix Code Signing/O=Torritix".
                var text = line.Trim();
                if (subject == null && text.StartsWith("Subject:"))
                {
                    subject = text.Substring("Subject:".Length).Trim();
                }
            }, "verify", "-CAfile", roots, "-in", file);

            if (exitCode != 0 || subject == null)
            {
                return null;
            }

            return subject.Split('/').Where(p => p.StartsWith("O=")).Select(p => p.Substring(2)).FirstOrDefault() ?? "";
        }
    }
}
