using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Verification;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common
{
    /// <summary>
    /// Helpers for update packages (DUPs) and their files.
    /// </summary>
    public static class Updates
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(Updates));

        /// <summary>
        /// A package built on the 3.x package framework, whose version its executable carries.
        /// </summary>
        public static bool Is3XDup(TorritixUpdatePackageInfo package)
        {
            return File.Exists(package.File) && FileVersionInfo.GetVersionInfo(package.File).FileMajorPart == 3;
        }

        /// <summary>
        /// The package's install log, in Logs under the data folder.
        /// </summary>
        public static string DefaultLogPath(TorritixUpdatePackageInfo package)
        {
            var folder = Directory.CreateDirectory(XmlStore.DataPath("Logs")).FullName;
            return Path.Combine(folder, package.ReleaseId + ".log");
        }

        public static bool RequiresPowerAdapter(TorritixUpdatePackageInfo package)
        {
            return package.Category == Category.Bios || package.Category == Category.Firmware;
        }

        /// <summary>
        /// BIOS and firmware are measured into the TPM at boot.
        /// </summary>
        public static bool AffectsTpmMeasurements(TorritixUpdatePackageInfo package)
        {
            return package.Category == Category.Bios || package.Category == Category.Firmware;
        }

        /// <summary>
        /// Replaces the package's file with a program that does nothing and exits 0.
        /// </summary>
        public static bool MakeDemoPackage(TorritixUpdatePackageInfo package)
        {
            try
            {
                using (var compiler = new CSharpCodeProvider())
                {
                    var parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = package.File };
                    var result = compiler.CompileAssemblyFromSource(parameters, "static class Demo { static int Main() { return 0; } }");
                    return !result.Errors.HasErrors;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error($"Demo package for [{package.File}] failed", ex);
                return false;
            }
        }

        public static void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                _Logger.Warn($"Could not delete [{path}]: {ex.Message}");
            }
        }

        /// <summary>
        /// The hash type of a plugin's algorithm name (MD5, SHA1, SHA256, ...).
        /// </summary>
        public static HashType MapHash(string algorithmName)
        {
            return (HashType)Enum.Parse(typeof(HashType), algorithmName, true);
        }

        /// <summary>
        /// True when path resolves to a place inside baseDir.
        /// </summary>
        public static bool CheckPathIsCanonicalize(string baseDir, string path)
        {
            var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
