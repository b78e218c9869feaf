using System;
using System.Collections.Generic;
using System.IO;

namespace Torrimex.Navsuite.Common
{
    /// <summary>
    /// This class searches folder trees for files by name.
    /// </summary>
    public static class FileSystemHelper
    {
        public static List<string> SearchDirectory(string directory, string[] fileNames)
        {
            List<string> files = new List<string>();
            try
            {
                foreach (string fileName in fileNames)
                    files.AddRange(Directory.GetFiles(directory, fileName));
                foreach (DirectoryInfo subDirectory in new DirectoryInfo(directory).GetDirectories())
                {
                    // Links are not entered: some, such as /proc/self/root, lead back up the tree
                    // and the search would never end.
                    if ((subDirectory.Attributes & FileAttributes.ReparsePoint) == 0)
                        files.AddRange(SearchDirectory(subDirectory.FullName, fileNames));
                }
            }
            // A folder that cannot be listed is passed over, so one protected folder does not end
            // the whole search.
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
            return files;
        }
    }
}
