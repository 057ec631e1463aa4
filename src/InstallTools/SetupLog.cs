/*
 * Forwards setup log entries to the global logger's legacy setup log, with a flag marking each
 * entry as an error or not.
 */
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    public static class SetupLog
    {
        /// <summary>
        /// Entries written without a flag are logged as non-errors.
        /// </summary>
        public static void Write(string logEntry)
        {
            GlobalLog.LegacySetupLog(logEntry, false);
        }

        public static void Write(string logEntry, bool error)
        {
            GlobalLog.LegacySetupLog(logEntry, error);
        }
    }
}
