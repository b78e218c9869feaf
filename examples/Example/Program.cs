/*
 * Runs one library call picked by the first argument and prints its result. key prints the machine
 * key, check and generate pass the given path on, and lookup runs the full check, over roots only
 * when followed by roots. A matched command returns 0; anything else prints the usage line and
 * returns 1.
 */
using System;
using Torrimex.Toolkit.Security;

namespace Example
{
    /// <summary>
    /// This program calls the library's public members and prints what they return.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // With no arguments the command is empty, matches no branch and ends in the usage
            // line.
            string command = args.Length > 0 ? args[0] : string.Empty;
            if (command == "key" && args.Length == 1)
                Console.WriteLine(SecurityAssemblyChecker.MachineHddSerialNumber);
            else if (command == "check" && args.Length == 2)
                Console.WriteLine(SecurityAssemblyChecker.CheckSecurityAssembly(args[1]));
            else if (command == "generate" && args.Length == 2)
                Console.WriteLine(SecurityAssemblyChecker.GenerateSecurityAssembly(args[1]));
            else if (command == "lookup" && args.Length == 1)
                Console.WriteLine(SecurityAssemblyChecker.PerformFullSecurityChecking(false));
            else if (command == "lookup" && args.Length == 2 && args[1] == "roots")
                Console.WriteLine(SecurityAssemblyChecker.PerformFullSecurityChecking(true));
            else
            {
                Console.WriteLine("usage: Example.exe key | check PATH | generate PATH | lookup [roots]");
                return 1;
            }
            return 0;
        }
    }
}
