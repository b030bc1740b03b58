using System;
using System.IO;
using System.Security.Cryptography;
using Torritix.Obviria.Interop;

namespace Torritix.Obviria.Verification
{
    public enum HashType
    {
        MD5,
        SHA1,
        SHA256,
        SHA512
    }

    public static class VerificationProvider
    {
        private const string TORRITIX_ORGANIZATION = "Torritix";

        /// <summary>
        /// True when the file's hash equals the expected hex string, in any letter case.
        /// </summary>
        public static bool VerifyHash(string file, string expectedHex, HashType type)
        {
            using (var algorithm = HashAlgorithm.Create(type.ToString()))
            using (var stream = File.OpenRead(file))
            {
                var hex = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "");
                return string.Equals(hex, expectedHex, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// True when the file carries a valid Authenticode signature from a trusted root.
        /// </summary>
        public static bool IsSigned(string file)
        {
            return WinTrust.VerifiedSignerOrganization(file) != null;
        }

        /// <summary>
        /// True when the file is validly signed by Torritix.
        /// </summary>
        public static bool IsTorritixSigned(string file)
        {
            return WinTrust.VerifiedSignerOrganization(file) == TORRITIX_ORGANIZATION;
        }
    }
}
