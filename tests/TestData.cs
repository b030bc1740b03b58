using System;
using System.IO;
using Xunit;

// Tests change TORRITIX_DATA, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Tests
{
    /// <summary>
    /// Points TORRITIX_DATA at a new temporary folder for one test and removes it afterwards.
    /// </summary>
    public sealed class TestData : IDisposable
    {
        public TestData()
        {
            Folder = Path.Combine(Path.GetTempPath(), "torritix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("TORRITIX_DATA", Folder);
        }

        public string Folder { get; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TORRITIX_DATA", null);
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
