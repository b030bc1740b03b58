/*
 * Makes a throwaway root CA and a code-signing certificate once per process with openssl, in a
 * temp folder removed when the domain unloads or the process exits, and uses them to sign cabs.
 * Build writes the given files under cabFile + ".files" and packs them with gcab from that folder,
 * so paths in the cab stay relative. When signed, the cab is packed to cabFile + ".unsigned" and
 * osslsigncode writes the signed copy to cabFile. Run starts each tool in a given working
 * directory and throws with its output when the exit code is not zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Torritix.Tests
{
    /// <summary>
    /// A test root and a "Torritix" code signer made once per test run with openssl; builds cabs
    /// with gcab and signs files with osslsigncode.
    /// </summary>
    public static class SignedCab
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs MakeKeys at most once, even if callers race.
        /// </summary>
        private static readonly Lazy<string> _Keys = new Lazy<string>(MakeKeys);

        /// <summary>
        /// The test root's PEM, for TORRITIX_TRUSTED_ROOTS.
        /// </summary>
        public static string RootPem => Path.Combine(_Keys.Value, "root.pem");

        public static void Sign(string inFile, string outFile)
        {
            // signer.pem and signer.key are relative names, which resolve because Run sets the key
            // folder as the working directory.
            Run(_Keys.Value, "osslsigncode", "sign", "-certs", "signer.pem", "-key", "signer.key", "-in", inFile, "-out", outFile);
        }

        /// <summary>
        /// Writes the files (relative path, content) under a new folder and packs them into the cab,
        /// signed unless told otherwise.
        /// </summary>
        public static void Build(string cabFile, bool signed, params (string Path, string Text)[] files)
        {
            // Building the same cab path again writes over the files already in this folder.
            var folder = cabFile + ".files";
            foreach (var file in files)
            {
                var path = Path.Combine(folder, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Text);
            }

            // When signing, the unsigned cab stays beside the signed one rather than being
            // replaced by it.
            var unsigned = signed ? cabFile + ".unsigned" : cabFile;
            // gcab runs inside the folder and gets the relative paths, so the cab keeps the same
            // subfolder layout as the file list.
            Run(folder, "gcab", new[] { "-c", unsigned }.Concat(files.Select(f => f.Path)).ToArray());
            if (signed)
            {
                Sign(unsigned, cabFile);
            }
        }

        private static string MakeKeys()
        {
            var dir = Path.Combine(Path.GetTempPath(), "torritix-signer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Exists is checked because both events can fire for one process.
            EventHandler remove = (s, e) =>
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            };
            // The runner unloads the test domain; a run in the default domain ends with the process.
            AppDomain.CurrentDomain.DomainUnload += remove;
            AppDomain.CurrentDomain.ProcessExit += remove;
            // A self-signed root marked CA:TRUE with keyCertSign, so it can issue the signer
            // certificate.
            Run(dir, "openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", "root.key", "-out", "root.pem", "-days", "3650",
                "-subj", "/CN=Test Root/O=Test Root Org", "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign");
            // The signer gets a key and a signing request only; the root signs it below.
            Run(dir, "openssl", "req", "-newkey", "rsa:2048", "-nodes", "-keyout", "signer.key", "-out", "signer.csr", "-subj", "/CN=Torritix Code Signing/O=Torritix");
            File.WriteAllText(Path.Combine(dir, "ext.cnf"), "basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=codeSigning\n");
            // The ext.cnf extensions limit the signer to code signing and not CA use;
            // -CAcreateserial writes the serial file the root needs.
            Run(dir, "openssl", "x509", "-req", "-in", "signer.csr", "-CA", "root.pem", "-CAkey", "root.key", "-CAcreateserial", "-out", "signer.pem", "-days", "3650", "-extfile", "ext.cnf");
            return dir;
        }

        private static void Run(string dir, string tool, params string[] args)
        {
            // Each argument is wrapped in double quotes so subjects and paths with spaces stay one
            // argument.
            var info = new ProcessStartInfo(tool, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(info))
            {
                // stdout is read asynchronously while stderr is read synchronously, so neither
                // pipe can fill and block the tool before it exits.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{tool} failed: {output.Result}{errors}");
                }
            }
        }
    }
}
