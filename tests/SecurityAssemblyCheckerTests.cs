/*
 * Builds two delay-signed fakes in a temporary folder: one reports this machine's key and one
 * writes a marker file when run. The tests then check that check, generate and both kinds of
 * lookup all return false, that the generator never runs and that an existing module stays as it
 * was. xUnit creates a new instance for each test, so the constructor makes fresh fakes every
 * time. Dispose then removes the folder and the module at the fixed location.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.CSharp;
using Mono.Cecil;
using Xunit;

namespace Torrimex.Toolkit.Security.Tests
{
    /// <summary>
    /// Each job runs on fake modules that carry the expected names but are only delay-signed, so
    /// the strong-name check must refuse them, and every answer must stay false.
    /// </summary>
    public class SecurityAssemblyCheckerTests : IDisposable
    {
        const string NsName = "ns, Version=0.0.0.0, Culture=neutral, PublicKeyToken=00230723dd05a9d0";
        const string GeneratorName = "SecurityDllGenerator, Version=0.0.0.0, Culture=neutral, PublicKeyToken=00230723dd05a9d0";

        readonly string _Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string _Marker;
        readonly string _NsPath;
        readonly string _GeneratorPath;

        public SecurityAssemblyCheckerTests()
        {
            Directory.CreateDirectory(_Folder);
            _Marker = Path.Combine(_Folder, "generated.txt");
            // The public key is the one that the library demands in its StrongNameIdentityPermission
            // attributes, so the fakes' names match the ones the library expects.
            TypeDefinition checker = ModuleDefinition.ReadModule(typeof(SecurityAssemblyChecker).Assembly.Location).GetType("Torrimex.Toolkit.Security.DllUnloadingSecurityChecker");
            // Reads the public key as a hex string from the first attribute of the first security
            // declaration on DllUnloadingSecurityChecker, so a change in that order breaks this
            // line.
            string publicKey = (string)checker.SecurityDeclarations[0].SecurityAttributes[0].Properties.Single(p => p.Name == "PublicKey").Argument.Value;
            string keyFile = Path.Combine(_Folder, "key.pub");
            // Turns the hex string into bytes, two digits each, so "0024" becomes 0x00 and 0x24.
            // The file holds only the public key, which is all that delay signing needs.
            File.WriteAllBytes(keyFile, Enumerable.Range(0, publicKey.Length / 2).Select(i => Convert.ToByte(publicKey.Substring(i * 2, 2), 16)).ToArray());
            // The fake reports this machine's own key, so the key it gives back matches.
            _NsPath = Compile(keyFile, "ns.dll",
                "public static class Authorization { public static System.Collections.IDictionary Authorize() { var d = new System.Collections.Hashtable(); d[\"HddSerialNumber\"] = \"" + SecurityAssemblyChecker.MachineHddSerialNumber + "\"; return d; } }");
            // Running the fake generator writes the path it was given into the marker file, so the
            // marker shows whether it was called.
            _GeneratorPath = Compile(keyFile, "SecurityDllGenerator.dll",
                "public static class SecurityDllGenerator { public static void Generate(string path) { System.IO.File.WriteAllText(@\"" + _Marker + "\", path); } }");
            // Confirms that the fakes carry the exact names the library expects, token included.
            Assert.Equal(NsName, AssemblyName.GetAssemblyName(_NsPath).FullName);
            Assert.Equal(GeneratorName, AssemblyName.GetAssemblyName(_GeneratorPath).FullName);
        }

        string Compile(string keyFile, string fileName, string type)
        {
            // Each fake gets a subfolder of its own, for example _Folder/ns/ns.dll.
            string folder = Path.Combine(_Folder, Path.GetFileNameWithoutExtension(fileName));
            Directory.CreateDirectory(folder);
            // /delaysign+ writes the public key into the assembly's name but leaves the assembly
            // unsigned.
            CompilerParameters parameters = new CompilerParameters { OutputAssembly = Path.Combine(folder, fileName), CompilerOptions = "/delaysign+ /keyfile:\"" + keyFile + "\"" };
            parameters.ReferencedAssemblies.Add("System.dll");
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, "namespace Torrimex.Toolkit.Security { " + type + " }");
            // On failure the compiler's output is shown in the assertion message.
            Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Output.Cast<string>()));
            return parameters.OutputAssembly;
        }

        public void Dispose()
        {
            Directory.Delete(_Folder, true);
            File.Delete(SecurityAssemblyChecker.SecurityAssemblyLocation);
        }

        [Fact]
        public void MachineKeyIs32UpperCaseHexDigits()
        {
            // MD5 yields 16 bytes, and each byte is written as two upper-case hex digits, giving
            // 32.
            Assert.Matches(new Regex("^[0-9A-F]{32}$"), SecurityAssemblyChecker.MachineHddSerialNumber);
        }

        [Fact]
        public void CheckRefusesMissingFileAndModuleNotSignedByTheMaker()
        {
            Assert.False(SecurityAssemblyChecker.CheckSecurityAssembly(Path.Combine(_Folder, "missing", "ns.dll")));
            // Refused even though the fake has the expected name and reports this machine's key.
            Assert.False(SecurityAssemblyChecker.CheckSecurityAssembly(_NsPath));
        }

        [Fact]
        public void GenerateRefusesGeneratorNotSignedByTheMakerAndKeepsTheModule()
        {
            // Plain text is put at the fixed location so that any overwrite would show.
            File.WriteAllText(SecurityAssemblyChecker.SecurityAssemblyLocation, "old module");

            Assert.False(SecurityAssemblyChecker.GenerateSecurityAssembly(_GeneratorPath));

            // No marker means the fake generator never ran.
            Assert.False(File.Exists(_Marker));
            Assert.Equal("old module", File.ReadAllText(SecurityAssemblyChecker.SecurityAssemblyLocation));
        }

        [Fact]
        public void LookupRefusesFakesInRootsAndWholeDrives()
        {
            // Puts the ns fake at the fixed location, so both lookups meet a module there.
            File.Copy(_NsPath, SecurityAssemblyChecker.SecurityAssemblyLocation);

            Assert.False(SecurityAssemblyChecker.PerformFullSecurityChecking(true));
            Assert.False(SecurityAssemblyChecker.PerformFullSecurityChecking(false));

            // Neither lookup ran the fake generator.
            Assert.False(File.Exists(_Marker));
        }
    }
}
