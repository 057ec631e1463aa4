// Stand-in for the outside Framework assembly, which can't be had here: only the ObjectFactoryWrapper
// that Installer.InstallTools.ObjectFactoryTools creates in the AppDomain it makes for it.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Framework.Common.Factory.Support
{
    /// <summary>
    /// Writes the object factory configuration file into the target directory of its AppDomain's data,
    /// one element per category in their given order, and stores the outcome as the AppDomain data "Result".
    /// </summary>
    public class ObjectFactoryWrapper
    {
        /// <summary>
        /// The name of the object factory configuration file written into the target directory.
        /// </summary>
        public const string ConfigurationFileName = "ObjectFactory.config";

        /// <summary>
        /// Generates the configuration from the AppDomain data TargetDirectoryPath, OrderedCategories and OutputToConsole.
        /// </summary>
        public ObjectFactoryWrapper()
        {
            AppDomain applicationDomain = AppDomain.CurrentDomain;
            bool outputToConsole = Equals(applicationDomain.GetData("OutputToConsole"), true);

            try
            {
                string configurationPath = Path.Combine((string) applicationDomain.GetData("TargetDirectoryPath"), ConfigurationFileName);
                string[] orderedCategories = (string[]) applicationDomain.GetData("OrderedCategories");

                new XElement("ObjectFactoryConfiguration",
                             orderedCategories.Select(category => new XElement("Category", new XAttribute("Name", category))))
                    .Save(configurationPath);

                if (outputToConsole)
                {
                    Console.WriteLine("Object factory configuration written to {0}", configurationPath);
                }

                applicationDomain.SetData("Result", true);
            }
            catch (Exception exception)
            {
                if (outputToConsole)
                {
                    Console.WriteLine("Object factory configuration failed: {0}", exception.Message);
                }

                applicationDomain.SetData("Result", false);
            }
        }
    }
}
