/*
 * Exercises CommonClass through its public members and checks each result against fixed
 * expectations. It covers web config rewriting on a temp file, string escaping and trimming,
 * resource lookups by name and culture, reading a file that another stream holds locked, and the
 * 64-bit check read from the registry. The locked-file test reads its Warning back through
 * GlobalLogTests.Level.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Installer.InstallTools;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// Tests of CommonClass.
    /// </summary>
    public class CommonClassTests
    {
        private readonly CommonClass _commonClass = new CommonClass();

        [Fact]
        public void UpdateWebConfigWritesTheNamesAndTheVirtualRoot()
        {
            string fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "<appSettings>\r\n\t\t<add key=\"Customer Name\" value=\"Not set.\"/>\r\n" +
                                        "\t\t<add key=\"Customer ID\" value=\"Not set.\"/>\r\n" +
                                        "\t\t<add key=\"CommonFiles\" value=\"/IONEEM/webcontrols\"/>\r\n</appSettings>");

            // The path ends in a null character, and the update is still expected to succeed on
            // the file without it.
            Assert.True(_commonClass.UpdateWebConfig(fileName + "\0", "A & B", "Contoso", "MyApp"));

            string text = File.ReadAllText(fileName);
            // Spaces become plus signs and the ampersand becomes %26, so "A & B" is stored as
            // "A+%26+B".
            Assert.Contains("\t\t<add key=\"Customer Name\" value=\"A+%26+B\"/>", text);
            Assert.Contains("\t\t<add key=\"Company Name\" value=\"Contoso\"/>", text);
            // The first segment of the CommonFiles path is replaced by the virtual root, which
            // turns the template's path into /MyApp/webcontrols.
            Assert.Contains("\t\t<add key=\"CommonFiles\" value=\"/MyApp/webcontrols\"/>", text);
            File.Delete(fileName);
            Assert.False(_commonClass.UpdateWebConfig(fileName, "A", "B", "C"));
        }

        [Fact]
        public void UrlEncodeStringEscapesTheXmlSpecialCharacters()
        {
            // Despite the name, the expected result escapes the five XML special characters; for
            // example, the apostrophe in Tom's becomes &apos;.
            Assert.Equal("&lt;a href=&quot;x&quot;&gt;Tom&apos;s &amp; Co&lt;/a&gt;", _commonClass.UrlEncodeString("<a href=\"x\">Tom's & Co</a>"));
        }

        [Fact]
        public void RemoveWhiteSpaceRemovesTrailingNullCharacters()
        {
            Assert.Equal("abc", CommonClass.RemoveWhiteSpace("abc\0\0"));
            // Only trailing nulls are removed: a leading null stays, and null input yields an
            // empty string.
            Assert.Equal("\0a", CommonClass.RemoveWhiteSpace("\0a\0"));
            Assert.Equal("", CommonClass.RemoveWhiteSpace(null));
        }

        [Fact]
        public void GettersReturnTheResourceStringsWithEscapesAndArguments()
        {
            Assert.Equal("Setup has finished installing the product.", _commonClass.GetGeneralString("Setup_Completed"));
            Assert.Equal("Are you sure you want to cancel the setup?\nThe product will not be installed.",
                         _commonClass.GetISDialogString("Dialog_ConfirmCancel"));
            Assert.Equal("The web config file could not be updated.", _commonClass.GetInstallerSetupLogString("Error_WebConfigUpdateFailed"));
            // Without arguments the {0} placeholder is left in the text; with one argument it is
            // filled in.
            Assert.Equal("The file {0} is locked by another process; trying again.", _commonClass.GetLogString("Installation_FileLockedAttempt"));
            Assert.Equal("The file a.config is locked by another process; trying again.",
                         _commonClass.GetLogString("Installation_FileLockedAttempt", "a.config"));
        }

        [Fact]
        public void GettersReturnEmptyForANameNoResourceHolds()
        {
            Assert.Equal("", _commonClass.GetGeneralString("No_Such_String"));
            Assert.Equal("", _commonClass.GetLogString("No_Such_String"));
        }

        [Fact]
        public void SetCultureInfoIDSwitchesTheLanguageOfTheLookUps()
        {
            // The UI culture is saved here and put back in the finally block, because the culture
            // set below would otherwise carry over to later tests on this thread.
            CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // 2052 is the Windows culture ID for Chinese (Simplified, China), so the same
                // lookup now returns the Chinese text.
                _commonClass.SetCultureInfoID(2052);
                Assert.Equal("文件 a.config 被另一个进程锁定，正在重试。", _commonClass.GetLogString("Installation_FileLockedAttempt", "a.config"));

                _commonClass.SetCultureInfoID(0x0809);
                Assert.Equal("The file a.config is locked by another process; trying again.",
                             _commonClass.GetLogString("Installation_FileLockedAttempt", "a.config"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }

        [Fact]
        public void TryReadFileWaitsForALockedFileAndLogsEachLockedAttempt()
        {
            string fileName = Path.GetTempFileName();
            File.WriteAllText(fileName, "locked text");
            // FileShare.None keeps TryReadFile out until the delayed task disposes the stream
            // about a second later, so the read has to retry.
            FileStream holder = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            Task.Delay(1000).ContinueWith(task => holder.Dispose());

            Assert.Equal("locked text", CommonClass.TryReadFile(fileName));
            // Each locked attempt is expected to leave a Warning entry in the log that names the
            // file.
            Assert.Equal("Warning", GlobalLogTests.Level("The file " + fileName + " is locked"));
            File.Delete(fileName);
            // A missing file is not treated as locked, and the FileNotFoundException reaches the
            // caller.
            Assert.Throws<FileNotFoundException>(() => CommonClass.TryReadFile(fileName));
        }

        [Fact]
        public void OsType64bitReadsProcessorArchitectureFromTheRegistry()
        {
            // Mono keeps its registry in files under MONO_REGISTRY_PATH; without it this would write to the machine's own.
            Assert.NotNull(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
            {
                key.SetValue("PROCESSOR_ARCHITECTURE", "AMD64");
                // The value is read again on each access, so changing the registry value flips the
                // result: AMD64 gives true and x86 gives false.
                Assert.True(CommonClass.osType64bit);

                key.SetValue("PROCESSOR_ARCHITECTURE", "x86");
                Assert.False(CommonClass.osType64bit);
            }
        }
    }
}
