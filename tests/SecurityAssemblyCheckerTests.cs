using System.Text.RegularExpressions;
using Xunit;

namespace Torrimex.Toolkit.Security.Tests
{
    /// <summary>
    /// Tests of the licence lookup's jobs.
    /// </summary>
    public class SecurityAssemblyCheckerTests
    {
        [Fact]
        public void MachineKeyIs32UpperCaseHexDigits()
        {
            Assert.Matches(new Regex("^[0-9A-F]{32}$"), SecurityAssemblyChecker.MachineHddSerialNumber);
        }
    }
}
