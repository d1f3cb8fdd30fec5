using System.IO;
using Xunit;

// Windows Forms, sockets on fixed port ranges and the stand-ins do not take tests in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class TestUtil
    {
        /// <summary>A new empty folder under the temp folder.</summary>
        public static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rensalin-" + Path.GetRandomFileName())).FullName;
        }

        /// <summary>Writes a file into the folder and returns its path.</summary>
        public static string Write(string dir, string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
