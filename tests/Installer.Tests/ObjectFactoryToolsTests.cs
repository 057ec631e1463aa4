/*
 * Runs GenerateObjectFactoryConfiguration against fresh temp folders with GUID names, one with
 * Framework.dll copied from the test's base directory and one without. It then checks the written
 * ObjectFactory.config or the logged error.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Framework.Common.Factory.Support;
using Installer.InstallTools;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// Tests of ObjectFactoryTools, with the Framework stand-in of stubs/.
    /// </summary>
    public class ObjectFactoryToolsTests
    {
        private readonly ObjectFactoryTools _objectFactoryTools = new ObjectFactoryTools();

        private static string NewTargetDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        [Fact]
        public void GenerateObjectFactoryConfigurationWritesTheCategoriesInOrder()
        {
            string targetDirectory = NewTargetDirectory();
            // The tool looks for the Framework assembly in the target folder, so the assembly must
            // be copied there first.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Framework.dll"), Path.Combine(targetDirectory, "Framework.dll"));

            // Categories are split on commas; the empty entry between Data and Web is dropped, and
            // the order is kept.
            Assert.True(_objectFactoryTools.GenerateObjectFactoryConfiguration(targetDirectory, "Services,Data,,Web"));

            XElement configuration = XElement.Load(Path.Combine(targetDirectory, ObjectFactoryWrapper.ConfigurationFileName));
            Assert.Equal(new[] {"Services", "Data", "Web"}, configuration.Elements("Category").Select(category => (string) category.Attribute("Name")));
        }

        [Fact]
        public void GenerateObjectFactoryConfigurationFailsWithAnErrorForAnEmptyPathOrAFolderWithoutFramework()
        {
            // An empty path returns false and logs an Error.
            Assert.False(_objectFactoryTools.GenerateObjectFactoryConfiguration("", "Data"));
            Assert.Equal("Error", GlobalLogTests.Level("was passed an empty target directory path"));

            string targetDirectory = NewTargetDirectory();
            // A folder without Framework.dll fails with an error that names the folder.
            Assert.False(_objectFactoryTools.GenerateObjectFactoryConfiguration(targetDirectory, "Data"));
            Assert.Equal("Error", GlobalLogTests.Level("unable to find assembly Framework in folder " + targetDirectory));
        }
    }
}
