/*
 * Accepts a strong-named ns assembly only if its Authorization.Authorize method returns an
 * HddSerialNumber entry that matches, ignoring case, a key computed once for this machine.
 * SecurityAssemblyChecker computes that key in its static constructor and passes it, with a
 * candidate path, to DllUnloadingSecurityChecker. That class loads and queries the candidate
 * inside a temporary AppDomain, which is then unloaded. PerformFullSecurityChecking tries the
 * fixed location first. It then scans drive roots for ns.dll copies to copy to that location, and
 * for SecurityDllGenerator.dll assemblies that write a new ns.dll there, which is checked again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Permissions;
using Torrimex.Navsuite.Common;

namespace Torrimex.Toolkit.Security
{
    /// <summary>
    /// The class-level demand applies to every member, and Serializable lets an instance be copied
    /// into the temporary AppDomain used by CheckDll.
    /// </summary>
    [Serializable]
    [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
    class DllUnloadingSecurityChecker
    {
        /// <summary>
        /// Expected machine key, compared with the HddSerialNumber value returned by the loaded
        /// assembly.
        /// </summary>
        string _HddSerialNumberCheckSum = string.Empty;
        string _NsDllPath = string.Empty;

        internal DllUnloadingSecurityChecker(string hddSerialNumberCheckSum, string nsDllPath)
        {
            _HddSerialNumberCheckSum = hddSerialNumberCheckSum;
            _NsDllPath = nsDllPath;
        }

        /// <summary>
        /// Passing true for fForceVerification verifies the signature even when the assembly is
        /// registered to skip verification, and pfWasVerified reports whether a verification really
        /// took place.
        /// </summary>
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, [MarshalAs(UnmanagedType.U1)] bool fForceVerification, [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

        /// <summary>
        /// Passes only when the signature call succeeds, it reports a real verification, and the
        /// full name read from the file's metadata without loading it equals expectedFullName
        /// exactly, so version, culture and token must all match.
        /// </summary>
        private static bool HasVerifiedStrongName(string path, string expectedFullName)
        {
            bool wasVerified = false;
            if (!StrongNameSignatureVerificationEx(path, true, ref wasVerified) || !wasVerified)
                return false;
            return AssemblyName.GetAssemblyName(path).FullName == expectedFullName;
        }

        public bool CheckDll()
        {
            bool result = true;
            // Assemblies cannot be unloaded from a running domain, so ns.dll is loaded in this
            // separate domain and released when the domain is unloaded below.
            AppDomain tempAppDomain = AppDomain.CreateDomain("TempAppDomain");
            try
            {
                // The delegate targets an instance method, so this object is serialized into the
                // new domain and CheckSecurityAssembly runs there on copies of both fields. Any
                // exception it throws, including reflection failures in LoadSecurityAssembly,
                // makes the result false.
                tempAppDomain.DoCallBack(new CrossAppDomainDelegate(CheckSecurityAssembly));
            }
            catch
            {
                result = false;
            }
            AppDomain.Unload(tempAppDomain);
            return result;
        }

        void CheckSecurityAssembly()
        {
            // Every rejection in LoadSecurityAssembly produces null, and an Authorize result with
            // no entries is rejected too; both throw here and make CheckDll return false.
            IDictionary dic = LoadSecurityAssembly(_NsDllPath);
            if (dic == null || dic.Count == 0)
            {
                throw new Exception("Security Check Failed");
            }
            // The cast throws if the entry is not a string, which CheckDll also turns into false.
            // With ignoreCase set to true, "ab12" matches "AB12".
            string _HddSerialNumber = (string)dic["HddSerialNumber"];
            if (string.Compare(_HddSerialNumberCheckSum, _HddSerialNumber, true) != 0)
            {
                throw new Exception("Security Check Failed");
            }
        }

        public IDictionary LoadSecurityAssembly(string path)
        {
            if (!File.Exists(path))
                return null;
            // The signature and name are checked on the file before any loading happens, so a file
            // that fails is never loaded.
            if (!HasVerifiedStrongName(path, "ns, Version=0.0.0.0, Culture=neutral, PublicKeyToken=00230723dd05a9d0"))
                return null;
            Assembly nsAssembly = Assembly.LoadFile(path);
            // The name of the loaded assembly is compared again, so a loaded result that differs
            // from the metadata read before loading is still rejected.
            if (nsAssembly.FullName != "ns, Version=0.0.0.0, Culture=neutral, PublicKeyToken=00230723dd05a9d0")
                return null;
            Type authorizationType = nsAssembly.GetType("Torrimex.Toolkit.Security.Authorization");
            if (authorizationType == null)
                return null;
            // A lookup by name alone finds only public methods and throws AmbiguousMatchException
            // if Authorize is overloaded.
            MethodInfo authorizeMethod = authorizationType.GetMethod("Authorize");
            if (authorizeMethod == null)
                return null;
            // Invoking with a null target and no arguments needs Authorize to be static and
            // parameterless, otherwise it throws. A result that is not an IDictionary throws
            // InvalidCastException, and a null result is passed back for the caller to reject.
            IDictionary dic = (IDictionary)authorizeMethod.Invoke(null, null);
            return dic;
        }
    }

    public static class SecurityAssemblyChecker
    {
        public static string MachineHddSerialNumber { [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]get { return _MachineHddSerialNumber; } }

        /// <summary>
        /// Fixed target: it is the first place checked and the destination for every copied or
        /// generated ns.dll.
        /// </summary>
        public const string SecurityAssemblyLocation = @"d:\ns.dll";
        /// <summary>
        /// Set only by the static constructor, so all checks in this AppDomain compare against one
        /// value.
        /// </summary>
        static string _MachineHddSerialNumber;

        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, [MarshalAs(UnmanagedType.U1)] bool fForceVerification, [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

        /// <summary>
        /// Same rule as the helper in DllUnloadingSecurityChecker: a forced and actually performed
        /// signature verification, plus an exact full-name match from metadata.
        /// </summary>
        private static bool HasVerifiedStrongName(string path, string expectedFullName)
        {
            bool wasVerified = false;
            if (!StrongNameSignatureVerificationEx(path, true, ref wasVerified) || !wasVerified)
                return false;
            return AssemblyName.GetAssemblyName(path).FullName == expectedFullName;
        }

        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
        static SecurityAssemblyChecker()
        {
            // Runs once per AppDomain before the class is first used. If GenerateSecurityKey
            // throws, every later use of the class throws TypeInitializationException.
            _MachineHddSerialNumber = SecurityKeyGenerator.GenerateSecurityKey();
        }

        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
        public static bool GenerateSecurityAssembly(string securityAssemblyGeneratorPath)
        {
            try
            {
                // The generator is checked the same way as ns.dll: signature and name before
                // loading, then the name again after loading.
                if (!HasVerifiedStrongName(securityAssemblyGeneratorPath, "SecurityDllGenerator, Version=0.0.0.0, Culture=neutral, PublicKeyToken=00230723dd05a9d0"))
                    return false;
                Assembly securityAssemblyGenerator = Assembly.LoadFile(securityAssemblyGeneratorPath);
                if (securityAssemblyGenerator.FullName != "SecurityDllGenerator, Version=0.0.0.0, Culture=neutral, PublicKeyToken=00230723dd05a9d0")
                    return false;
                Type t = securityAssemblyGenerator.GetType("Torrimex.Toolkit.Security.SecurityDllGenerator");
                if (t == null)
                    return false;
                // Generate must be public and take exactly one string parameter. It is invoked
                // statically with the target path.
                MethodInfo m = t.GetMethod("Generate", new Type[] { typeof(string) });
                if (m == null)
                    return false;
                // Any existing file at the target is deleted first. If the delete throws, the
                // catch returns false before Generate runs.
                if (File.Exists(SecurityAssemblyLocation))
                    File.Delete(SecurityAssemblyLocation);
                m.Invoke(null, new object[] { SecurityAssemblyLocation });
                // True means only that Generate returned without throwing. Callers confirm the
                // written file with CheckSecurityAssembly.
                return true;
            }
            catch
            {
                return false;
            }
        }

        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
        public static bool CheckSecurityAssembly(string path)
        {
            // Each call builds a new checker and a new AppDomain, so a file is loaded and unloaded
            // again on every check.
            DllUnloadingSecurityChecker checker = new DllUnloadingSecurityChecker(_MachineHddSerialNumber, path);
            return checker.CheckDll();
        }

        [StrongNameIdentityPermission(SecurityAction.Demand, PublicKey = "00240000048000009400000006020000002400005253413100040000010001006F1F6A263BACCEBA23AA9400DDE9354FE7779BF2CB7B79813971BCD9A66FB23692ACA9BC3786937DBF9FAC296E6C407C4EB3B71DFD8703A10311512639EF1A18B557EC1D8E2984EDA208E4C0D41B8D779552CB4795B0958EDECE2F0969A297CA6DCEA5D1A3DB09FB9CCB0D044BBDA1654CCFFDEBF8EF5A0E0DDB57885F4394C0")]
        public static bool PerformFullSecurityChecking(bool searchRootDirectoriesOnly)
        {
            try
            {
                if (CheckSecurityAssembly(SecurityAssemblyLocation)) // check the hdd location
                {
                    return true;
                }
                List<string> rootDirectories = new List<string>();
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo d in drives)
                {
                    // Drives whose root directory is not reported as existing are skipped before
                    // their type is examined.
                    if (Directory.Exists(d.Name))
                    {
                        // Only removable, fixed and CD-ROM drives reach Add. Any other type hits
                        // continue and is skipped.
                        switch (d.DriveType)
                        {
                            case DriveType.Removable:
                            case DriveType.Fixed:
                            case DriveType.CDRom:
                                break;
                            default:
                                continue;
                        }
                        rootDirectories.Add(d.Name);
                    }
                }
                // Later searches visit drives in the reverse of GetDrives order. For example, a
                // C:, D:, E: listing is searched E:, D:, C:.
                rootDirectories.Reverse();
                if (searchRootDirectoriesOnly)
                {
                    foreach (string rootDirectory in rootDirectories)
                    {
                        // GetFiles with only a pattern looks in the root folder itself and not in
                        // subfolders.
                        string[] securityAssemblyFiles = Directory.GetFiles(rootDirectory, "ns.dll");
                        foreach (string securityAssemblyFile in securityAssemblyFiles)
                        {
                            if (CheckSecurityAssembly(securityAssemblyFile))
                            {
                                try // try copying it to the hdd so in the future we don't need to pick it up from the root directories
                                {
                                    // A match that is already at the target path is not copied
                                    // onto itself. Delete or copy failures are ignored so the scan
                                    // can go on.
                                    if (securityAssemblyFile != SecurityAssemblyLocation)
                                    {
                                        if (File.Exists(SecurityAssemblyLocation))
                                            File.Delete(SecurityAssemblyLocation);
                                        File.Copy(securityAssemblyFile, SecurityAssemblyLocation);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    foreach (string rootDirectory in rootDirectories)
                    {
                        string[] securityAssemblyFilesGenerators = Directory.GetFiles(rootDirectory, "SecurityDllGenerator.dll");
                        foreach (string securityAssemblyFilesGenerator in securityAssemblyFilesGenerators)
                        {
                            // A generator succeeds only if it runs and the file it writes then
                            // passes the full check. Otherwise the next generator is tried, and it
                            // overwrites the target again.
                            if (GenerateSecurityAssembly(securityAssemblyFilesGenerator) == true && CheckSecurityAssembly(SecurityAssemblyLocation))
                                return true;
                        }
                    }
                    return false;
                }
                // Without the root-only flag, the same copy-then-generate sequence runs over
                // FileSystemHelper.SearchDirectory results for each root instead of over top-level
                // matches.
                foreach (string rootDirectory in rootDirectories)
                {
                    List<string> files = FileSystemHelper.SearchDirectory(rootDirectory, new string[] { "ns.dll" });
                    foreach (string securityAssemblyFile in files)
                    {
                        if (CheckSecurityAssembly(securityAssemblyFile))
                        {
                            try // try copying it to the hdd so in the future we don't need to pick it up from the root directories
                            {
                                if (securityAssemblyFile != SecurityAssemblyLocation)
                                {
                                    if (File.Exists(SecurityAssemblyLocation))
                                        File.Delete(SecurityAssemblyLocation);
                                    File.Copy(securityAssemblyFile, SecurityAssemblyLocation);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                // Generators are tried only after every found ns.dll has been checked and possibly
                // copied.
                foreach (string rootDirectory in rootDirectories)
                {
                    List<string> files = FileSystemHelper.SearchDirectory(rootDirectory, new string[] { "SecurityDllGenerator.dll" });
                    foreach (string securityAssemblyFilesGenerator in files)
                    {
                        if (GenerateSecurityAssembly(securityAssemblyFilesGenerator) == true && CheckSecurityAssembly(SecurityAssemblyLocation))
                            return true;
                    }
                }
            }
            catch
            {
            }
            // Reached when every candidate fails, or when an exception escapes the search and the
            // empty catch above absorbs it.
            return false;
        }
    }
}
