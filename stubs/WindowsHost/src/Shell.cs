// Stand-in for shlwapi's PathIsNetworkPath: UNC paths (\\server\share or //server/share) are network paths.
namespace Torritix.Obviria.Interop
{
    public static class Shell
    {
        public static bool PathIsNetworkPath(string path)
        {
            return path.StartsWith(@"\\") || path.StartsWith("//");
        }
    }
}
