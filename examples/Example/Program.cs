using System;
using Installer.InstallerUtil;
using Installer.InstallTools;

namespace Installer.Example
{
    /// <summary>
    /// Does the installer's part with the library and prints what each call gives.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Updates the web config file, generates the object factory configuration in the target folder and writes a setup log entry.
        /// </summary>
        /// <param name="args">The web config file, customer name, company name, virtual root, target folder and comma separated categories.</param>
        public static void Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.WriteLine("Usage: mono Example.exe webConfigFile customerName companyName virtualRoot targetFolder categories");
                return;
            }

            CommonClass commonClass = new CommonClass();
            Console.WriteLine("UpdateWebConfig: {0}", commonClass.UpdateWebConfig(args[0], args[1], args[2], args[3]));
            Console.WriteLine("GenerateObjectFactoryConfiguration: {0}", new ObjectFactoryTools().GenerateObjectFactoryConfiguration(args[4], args[5]));

            string setupLogEntry = "Example setup of " + args[3] + " finished.";
            SetupLog.Write(setupLogEntry);
            Console.WriteLine("SetupLog.Write: {0}", setupLogEntry);

            Console.WriteLine("osType64bit: {0}", CommonClass.osType64bit);
            Console.WriteLine("GetLogString: {0}", commonClass.GetLogString("Installation_FileLockedAttempt", args[0]));
            Console.WriteLine("GetLogFileName: {0}", GlobalLog.GetLogFileName());
        }
    }
}
