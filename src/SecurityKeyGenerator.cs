using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Torrimex.Toolkit.Security
{
    /// <summary>
    /// This class makes the machine key: the checksum of the serial number of the volume that
    /// holds the fixed location of the licence module.
    /// </summary>
    static class SecurityKeyGenerator
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize);

        public static string GenerateSecurityKey()
        {
            uint serialNumber, maximumComponentLength, fileSystemFlags;
            // A failed call throws, so no empty or made-up key is ever compared with a module's.
            if (!GetVolumeInformation(Path.GetPathRoot(SecurityAssemblyChecker.SecurityAssemblyLocation), null, 0, out serialNumber, out maximumComponentLength, out fileSystemFlags, null, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(serialNumber.ToString("X8")));
                StringBuilder key = new StringBuilder();
                foreach (byte b in hash)
                    key.Append(b.ToString("X2"));
                return key.ToString();
            }
        }
    }
}
