/*
 * Writes entries through GlobalLog and SetupLog, then reads the XML log file back and finds
 * entries by their message text through LogEntry and Level, which other test classes also use. The
 * file keeps every earlier entry, so lookups take the last match. The tests cover levels, masking,
 * root attributes and clearing, switches set from setup XML in a separate AppDomain, and the log
 * delegates stored in the AppDomain data.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Installer.InstallTools;
using Xunit;

// GlobalLog is static and every entry rewrites its one file, so the tests that read it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    /// <summary>
    /// Tests of GlobalLog and of SetupLog, read back from the log file.
    /// </summary>
    public class GlobalLogTests
    {
        /// <summary>
        /// Returns the last entry of the log file whose message holds the text, or null.
        /// </summary>
        internal static XElement LogEntry(string text)
        {
            // The newest matching entry wins because entries from earlier tests stay in the file;
            // an entry without a Message attribute counts as empty text.
            return XDocument.Load(GlobalLog.GetLogFileName()).Root.Elements("Log")
                            .LastOrDefault(entry => ((string) entry.Attribute("Message") ?? "").Contains(text));
        }

        /// <summary>
        /// Returns the level of the last entry whose message holds the text.
        /// </summary>
        internal static string Level(string text)
        {
            // If no entry matches, LogEntry returns null and this line throws, which fails the
            // calling test.
            return (string) LogEntry(text).Attribute("Level");
        }

        [Fact]
        public void LogWritesEntriesIntoTheTempFolder()
        {
            // The control character after the argument is expected to be missing from the stored
            // message, which must equal "info 1".
            GlobalLog.LogInfo("info {0}\u0001", 1);
            GlobalLog.LogWarning("warning {0}", 2);
            GlobalLog.LogError(new InvalidOperationException("broken"), "error {0}", 3);
            GlobalLog.Log(this, GlobalLog.LogLevel.Info, "from a caller", new XElement("Detail", "attached"));

            Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(GlobalLog.GetLogFileName()) + Path.DirectorySeparatorChar);
            Assert.Equal("info 1", (string) LogEntry("info 1").Attribute("Message"));
            Assert.Equal("Info", Level("info 1"));
            Assert.Equal("Warning", Level("warning 2"));
            Assert.Equal("Error", Level("error 3"));
            // An error entry appends " - Problem details: " and the exception message to the
            // formatted text.
            Assert.Contains("error 3 - Problem details: broken", (string) LogEntry("error 3").Attribute("Message"));
            // Passing the caller records its type name as the Sender attribute, and the extra
            // XElement is stored inside the entry.
            Assert.Equal(GetType().ToString(), (string) LogEntry("from a caller").Attribute("Sender"));
            Assert.Equal("attached", LogEntry("from a caller").Element("Detail").Value);
        }

        [Fact]
        public void SecretsAreMasked()
        {
            GlobalLog.AddStringToMask("Tr0ub4dor");
            GlobalLog.LogInfo("connecting with {0}", "Tr0ub4dor");
            GlobalLog.LogError(new InvalidOperationException("refused Tr0ub4dor"), "login failed");
            GlobalLog.LegacySetupLog("setup with Tr0ub4dor", false);
            GlobalLog.Log(GlobalLog.LogLevel.Info, "database section",
                          new XElement("Database", new XAttribute("Pwd", "abc"), new XElement("Password", "hunter2"),
                                       new XElement("Connection", "Server=db01;Password=xyz"), new XElement("Server", "db01")));

            // A registered string becomes four asterisks in messages, in exception text and in
            // legacy entries alike.
            Assert.Equal("connecting with ****", (string) LogEntry("connecting with").Attribute("Message"));
            Assert.DoesNotContain("Tr0ub4dor", (string) LogEntry("login failed").Attribute("Message"));
            Assert.Equal("setup with ****", (string) LogEntry("setup with").Attribute("Message"));
            XElement database = LogEntry("database section").Element("Database");
            // Inside attached XML, the Pwd attribute and the Password and Connection elements are
            // replaced by five asterisks, while Server keeps its value.
            Assert.Equal("*****", (string) database.Attribute("Pwd"));
            Assert.Equal("*****", database.Element("Password").Value);
            Assert.Equal("*****", database.Element("Connection").Value);
            Assert.Equal("db01", database.Element("Server").Value);
        }

        [Fact]
        public void AddLogAttributeMarksTheRootAndClearLogEmptiesTheLog()
        {
            GlobalLog.AddLogAttribute("INSTALL_SUCCESS", "True");
            GlobalLog.AddLogAttribute("INSTALL_SUCCESS", "False");

            // The second call with the same name leaves the first value in place and logs a Debug
            // entry instead.
            Assert.Equal("True", (string) XDocument.Load(GlobalLog.GetLogFileName()).Root.Attribute("INSTALL_SUCCESS"));
            Assert.Equal("Debug", Level("AddLogAttribute has exception"));

            GlobalLog.ClearLog();
            GlobalLog.LogInfo("after clearing");

            // ClearLog removes the root attributes as well as every entry, so only the entry
            // written after it remains.
            XElement root = XDocument.Load(GlobalLog.GetLogFileName()).Root;
            Assert.Null(root.Attribute("INSTALL_SUCCESS"));
            Assert.Equal(new[] {"after clearing"}, root.Elements("Log").Select(entry => (string) entry.Attribute("Message")));
        }

        [Fact]
        public void SetLogOptionBySetupXmlNamesTheLogFileAndSwitchesDebugAndMsiOff()
        {
            // A new AppDomain has its own GlobalLog, which has not named its log file yet.
            AppDomain domain = AppDomain.CreateDomain("SetupXml", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack runs the static method inside the new domain, and the file name comes
                // back through that domain's data because its GlobalLog is separate.
                domain.DoCallBack(LogWithSetupXmlOptions);
                string fileName = (string) domain.GetData("LogFileName");

                // The LogFileTemplate value becomes the start of the file name and is followed by
                // an underscore.
                Assert.StartsWith("SetupTest_", Path.GetFileName(fileName));
                // With Debug and Msi switched off, only the Info entry reaches the file.
                Assert.Equal(new[] {"Info"}, XDocument.Load(fileName).Root.Elements("Log").Select(entry => (string) entry.Attribute("Level")));
                File.Delete(fileName);
            }
            finally
            {
                // Unloading in the finally block drops the domain even when an assertion fails.
                AppDomain.Unload(domain);
            }
        }

        private static void LogWithSetupXmlOptions()
        {
            GlobalLog.SetLogOptionBySetupXml(XElement.Parse(
                "<Log><LogFileTemplate>SetupTest</LogFileTemplate><Switch><Debug>Off</Debug><Msi>Off</Msi></Switch></Log>"));
            GlobalLog.Log(GlobalLog.LogLevel.Debug, "debug entry");
            GlobalLog.Log(GlobalLog.LogLevel.Msi, "msi entry");
            GlobalLog.Log(GlobalLog.LogLevel.Info, "info entry");
            AppDomain.CurrentDomain.SetData("LogFileName", GlobalLog.GetLogFileName());
        }

        [Fact]
        public void SetLogOptionBySetupXmlLogsAnErrorForAnInvalidSwitchAndLeavesItOn()
        {
            GlobalLog.SetLogOptionBySetupXml(XElement.Parse("<Log><Switch><Debug>Maybe</Debug></Switch></Log>"));
            GlobalLog.Log(GlobalLog.LogLevel.Debug, "debug still on");

            // An unknown switch value is reported as an Error entry, and the Debug switch stays
            // on.
            Assert.Equal("Error", Level("invalid value"));
            Assert.Equal("Debug", Level("debug still on"));
        }

        [Fact]
        public void StaticConstructorPutsTheLogCallsIntoTheAppDomainData()
        {
            // Any GlobalLog call runs its static constructor, which places the three log delegates
            // in the AppDomain data under these names.
            GlobalLog.GetLogFileName();
            var logError = (Action<Exception, string, object[]>) AppDomain.CurrentDomain.GetData("PM_INST_GLOBAL_LOG_ERROR");
            var logInfo = (Action<string, object[]>) AppDomain.CurrentDomain.GetData("PM_INST_GLOBAL_LOG_INFO");
            var logWarning = (Action<string, object[]>) AppDomain.CurrentDomain.GetData("PM_INST_GLOBAL_LOG_WARNING");

            logError(new Exception("cause"), "handed error {0}", new object[] {1});
            logInfo("handed info {0}", new object[] {2});
            logWarning("handed warning {0}", new object[] {3});

            // Each delegate logs at its own level, with the format arguments applied.
            Assert.Equal("Error", Level("handed error 1"));
            Assert.Equal("Info", Level("handed info 2"));
            Assert.Equal("Warning", Level("handed warning 3"));
        }

        [Fact]
        public void SetupLogWritesLegacyEntries()
        {
            SetupLog.Write("legacy entry");
            SetupLog.Write("legacy failure", true);

            // Write without a flag logs at the SetupLog level with LegacySetupLog as the Sender;
            // passing true logs an Error and sets GlobalLog.Error.
            Assert.Equal("SetupLog", Level("legacy entry"));
            Assert.Equal("LegacySetupLog", (string) LogEntry("legacy entry").Attribute("Sender"));
            Assert.Equal("Error", Level("legacy failure"));
            Assert.True(GlobalLog.Error);
        }
    }
}
