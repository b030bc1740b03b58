using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.CSharp;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain.LegacyDCU.UpdatesAnalyzer.UpdateObjects;
using Torritix.Obviria.Verification;
using Xunit;

namespace Torritix.Tests
{
    /// <summary>
    /// Opens UpdateOperation's jobs to the tests through the service's update operation, with its
    /// stages, for the client "Torritix Update".
    /// </summary>
    internal sealed class TestOperation : ApplyUpdatesOperation
    {
        private readonly List<TorritixUpdatePackageInfo> _packages;

        public TestOperation(params TorritixUpdatePackageInfo[] packages)
            : base(new ApplicationInfo { Name = "Torritix Update" }, false)
        {
            // The packages are copied into a list once; DownloadAll always downloads this set.
            _packages = packages.ToList();
        }

        public List<UpdateComponentDownloadResult> DownloadAll() => Download(_packages, CancellationToken.None);

        public UpdatesApplyResult ApplyAll(List<UpdateComponentDownloadResult> downloads, CancellationToken cancellationToken = default) => Apply(downloads, cancellationToken);

        /// <summary>
        /// Skips downloading by wrapping each package in a Success download result, so Apply treats
        /// it as already fetched.
        /// </summary>
        public UpdatesApplyResult ApplyDownloaded(params TorritixUpdatePackageInfo[] packages) =>
            Apply(packages.Select(package => new UpdateComponentDownloadResult(DownloadResultCode.Success, package)).ToList(), CancellationToken.None);

        /// <summary>
        /// ApplicationName comes from the base operation; the nulls and false are passed as they
        /// stand.
        /// </summary>
        public List<TorritixUpdatePackageInfo> PdkUpdates() =>
            GetPdkUpdatesWithCaching(UpdateOperationType.GetPdkUpdates, ApplicationName, null, null, false, CancellationToken.None);

        public void Enter(ProgressStage stage) => EnterStage(stage);

        public void Advance(int currentItem, int totalItem) => UpdateStage(currentItem, totalItem);

        public void Advance(float stageCompletion) => UpdateStage(stageCompletion);

        public void Exit(ProgressStage stage) => ExitStage(stage);

        public void Complete() => ReportOperationComplete();

        public void ScheduleReboot(bool consent, bool isRebootNeeded) => ScheduleRebootIfNeeded(consent, isRebootNeeded);
    }

    /// <summary>
    /// Update packages that append their arguments to "file.args" and their name to "runs" beside
    /// them, then exit with the next of their codes (the last one ever after).
    /// </summary>
    internal static class Dups
    {
        /// <summary>
        /// Keyed by the full source text, so each distinct version and code list compiles once per
        /// process; the lock below guards it.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _Compiled = new Dictionary<string, byte[]>();

        /// <summary>
        /// All fields except the release id, the category and the file are fixed values; the
        /// release id is used for both ids and in the name, and the category names both
        /// ComponentType and Category.
        /// </summary>
        public static TorritixUpdatePackageInfo Package(string releaseId, string category, string file) =>
            new TorritixUpdatePackageInfo(releaseId, releaseId, "Package " + releaseId, "1.0", "A00", DateTime.Today, "Recommended",
                new ComponentType { Name = category }, new Category { Name = category }, true, false, null, file, 0, null, HashType.MD5,
                null, null, false, false, false, false, null, null, null, null, null, null);

        /// <summary>
        /// A shell script, which the file version check never takes for a 3.x package.
        /// </summary>
        public static TorritixUpdatePackageInfo Script(string folder, string releaseId, string category, params int[] codes)
        {
            var file = Path.Combine(Directory.CreateDirectory(folder).FullName, releaseId + ".sh");
            // For codes {1, 0} this gives "1) exit 1;; 2) exit 0;; ", and the default branch exits
            // with the last code, so runs three and later also exit 0.
            var cases = string.Concat(codes.Select((code, i) => $"{i + 1}) exit {code};; "));
            // Arguments are appended before the lines are counted, so n is this run's number
            // counting from 1. The "runs" file next to the script is shared by every script in the
            // folder.
            File.WriteAllText(file, "#!/bin/sh\necho \"$*\" >> \"$0.args\"\necho " + releaseId + " >> \"$(dirname \"$0\")/runs\"\n" +
                "n=$(wc -l < \"$0.args\")\ncase $((n)) in " + cases + "*) exit " + codes.Last() + ";; esac\n");
            // The script gets the execute bit so it can be run directly.
            MakeExecutable(file);
            return Package(releaseId, category, file);
        }

        /// <summary>
        /// A Windows program with the file version's major part, which Mono runs.
        /// </summary>
        public static byte[] Exe(int majorVersion, params int[] codes)
        {
            // The code index is Min(lines, codes.Length) - 1; with codes {2, 0}, the third run
            // gives Min(3, 2) - 1 = 1, so it exits 0.
            var source = $"[assembly: System.Reflection.AssemblyFileVersion(\"{majorVersion}.0.0.0\")]\n" +
                "static class Dup { static int Main(string[] args) { var file = typeof(Dup).Assembly.Location;\n" +
                "System.IO.File.AppendAllText(file + \".args\", string.Join(\" \", args) + \"\\n\");\n" +
                "System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file), \"runs\"), System.IO.Path.GetFileNameWithoutExtension(file) + \"\\n\");\n" +
                $"var codes = new[] {{ {string.Join(", ", codes)} }};\n" +
                "return codes[System.Math.Min(System.IO.File.ReadAllLines(file + \".args\").Length, codes.Length) - 1]; } }";
            lock (_Compiled)
            {
                if (!_Compiled.TryGetValue(source, out var bytes))
                {
                    // A unique temp output keeps compiles apart; the bytes are kept and the file
                    // deleted, so the program's own location, and with it its args and runs files,
                    // is wherever the caller writes those bytes.
                    var output = Path.Combine(Path.GetTempPath(), "torritix-dup-" + Guid.NewGuid().ToString("N") + ".exe");
                    using (var compiler = new CSharpCodeProvider())
                    {
                        var result = compiler.CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = output }, source);
                        // Fails the test with every compiler error listed in the message.
                        Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
                    }

                    _Compiled[source] = bytes = File.ReadAllBytes(output);
                    File.Delete(output);
                }

                return bytes;
            }
        }

        public static void MakeExecutable(string file)
        {
            // The path is quoted so it passes as one argument, and a non-zero chmod exit fails the
            // test.
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", $"+x \"{file}\"") { UseShellExecute = false }))
            {
                chmod.WaitForExit();
                Assert.Equal(0, chmod.ExitCode);
            }
        }
    }
}
