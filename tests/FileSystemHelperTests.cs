/*
 * Builds a small tree in a fresh temporary folder and checks that the search returns just the
 * wanted files and still comes to an end. The tree holds two wanted files at different depths, one
 * unwanted file and a link from the subfolder back to the root.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Torrimex.Navsuite.Common;
using Xunit;

namespace Torrimex.Toolkit.Security.Tests
{
    /// <summary>
    /// The whole-drive lookup rests on this search: it finds the wanted names at any depth and
    /// never follows a link back up the tree.
    /// </summary>
    public class FileSystemHelperTests
    {
        /// <summary>
        /// Creates a symbolic link through the C library, so this test needs a Unix-like system; it
        /// returns 0 on success.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        [Fact]
        public void SearchDirectoryFindsWantedFilesAtAnyDepthAndSkipsLinks()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string sub = Path.Combine(root, "sub");
            Directory.CreateDirectory(sub);
            try
            {
                string[] wanted = { Path.Combine(root, "ns.dll"), Path.Combine(sub, "SecurityDllGenerator.dll") };
                foreach (string file in wanted.Concat(new[] { Path.Combine(sub, "other.dll") }))
                    File.WriteAllText(file, "");
                // The link leads from sub back to root, so following it would repeat the tree
                // without end.
                Assert.Equal(0, symlink(root, Path.Combine(sub, "loop")));

                List<string> found = FileSystemHelper.SearchDirectory(root, new[] { "ns.dll", "SecurityDllGenerator.dll" });

                // Both lists are sorted, so the result does not hang on the order in which folders
                // are listed.
                Assert.Equal(wanted.OrderBy(f => f), found.OrderBy(f => f));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
