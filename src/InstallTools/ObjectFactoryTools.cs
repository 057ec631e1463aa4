using System;
using System.IO;

using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// Object Factory Tools encapsulate object factory services related to installer operations.
    /// </summary>
    public class ObjectFactoryTools
    {
        /// <summary>
        /// The name of the .NET assembly where we find the type of object passed to GenerateObjectFactoryConfiguration.
        /// </summary>
        private const string FrameworkAssemblyName = "Framework";

        /// <summary>
        /// The name of the application from app.config that we use when creating an app domain for ObjectFactory Wrapper execution.
        /// </summary>
        private const string ApplicationName = "ObjectFactoryWrapper";

        /// <summary>
        /// The name of the class in Framework that we use when generating our Object Factory configuration.
        /// </summary>
        private const string ObjectFactoryWrapperClassName = "Framework.Common.Factory.Support.ObjectFactoryWrapper";

        /// <summary>
        /// The name of the parameter initialized in our AppDomain that holds out target directory path.
        /// </summary>
        private const string TargetDirectoryPathParameterName = "TargetDirectoryPath";

        /// <summary>
        /// The name of the parameter initialized in our AppDomain that holds an array of the categories in their intended order of execution.
        /// </summary>
        private const string OrderedCategoriesParameterName = "OrderedCategories";

        /// <summary>
        /// The name of the parameter initialized in our AppDomain that tells our AppDomain to output messages to the console.
        /// </summary>
        private const string OutputToConsoleParameterName = "OutputToConsole";

        /// <summary>
        /// The name of the parameter initialized in our AppDomain that we use to inspect the success or failure of our AppDomain.
        /// </summary>
        private const string ResultParameterName = "Result";
        
        /// <summary>
        /// This method takes the specified installation directory, loads Framework using the specified application configuration, and calls
        /// Object Factory Wrapper's GenerateObjectFactoryConfiguration method to create the Object Factory Configuration file.
        /// </summary>
        /// <param name="targetDirectoryPath">The target directory in which to execute Object Factory Wrapper's GenerateObjectFactoryConfiguration method.</param>
        /// <param name="categories">A comma separated list of the categories in their intended order of execution.</param>
        public bool GenerateObjectFactoryConfiguration(string targetDirectoryPath, string categories)
        {
            // Null and empty paths are both rejected here, so the path given to the new AppDomain
            // as its base directory always has content.
            if (string.IsNullOrEmpty(targetDirectoryPath))
            {
                GlobalLog.LogError("Object Factory Tools GenerateObjectFactoryConfiguration was passed an empty target directory path.");

                return false;
            }

            AppDomain applicationDomain = null;
            try
            {
                /* -- create an app domain with Framework using the ObjectFactoryWrapper app.config, initialize the variables used by ObjectFactory Wrapper, 
                      create an instance of the initial prototype class loaded from Framework, and execute the ObjectFactoryWrapper's 
                      GenerateObjectFactoryConfiguration method --*/
                AppDomainSetup applicationDomainSetup = new AppDomainSetup{ApplicationBase = targetDirectoryPath, ApplicationName = ApplicationName};

                // The new domain reuses the current domain's evidence, and its ApplicationBase is
                // the target directory, so Framework is loaded from that folder.
                applicationDomain = AppDomain.CreateDomain(ApplicationName, AppDomain.CurrentDomain.Evidence, applicationDomainSetup);

                if (applicationDomain == null)
                {
                    GlobalLog.LogError("ObjectFactoryTools was unable to create App Domain in folder: {0}", targetDirectoryPath);
                    return false;
                }

                // These values must be set before CreateInstance, because the wrapper reads them
                // from its domain data while it is being constructed.
                applicationDomain.SetData(TargetDirectoryPathParameterName, targetDirectoryPath);
                applicationDomain.SetData(OrderedCategoriesParameterName, ExtractOrderedCategories(categories));
                applicationDomain.SetData(OutputToConsoleParameterName, false);

                // Only the wrapper's construction runs here, and the returned handle is discarded,
                // so the outcome can only be read back through the "Result" domain data.
                applicationDomain.CreateInstance(FrameworkAssemblyName, ObjectFactoryWrapperClassName);

                // A missing Result means the wrapper never reported back, and this counts as
                // failure.
                if (applicationDomain.GetData(ResultParameterName) == null)
                {
                    GlobalLog.LogError("ObjectFactoryTools.GenerateObjectFactoryConfiguration was unable to retrieve a result from the configuration generation process.");

                    return false;
                }

                bool returnSuccess = (bool) applicationDomain.GetData(ResultParameterName);
                
                if (!returnSuccess)
                {
                    GlobalLog.LogError("ObjectFactoryTools.GenerateObjectFactoryConfiguration call to AppDomain returned error.");
                }

                return returnSuccess;
            }
            catch (FileNotFoundException exception)
            {
                GlobalLog.LogError(exception, "ObjectFactoryTools.GenerateObjectFactoryConfiguration was unable to find assembly {0} in folder {1}", FrameworkAssemblyName,
                                  targetDirectoryPath);
            }
            catch (TypeLoadException exception)
            {
                GlobalLog.LogError(exception, "ObjectFactoryTools.GenerateObjectFactoryConfiguration was unable  to find the class '{0}' in the assembly '{1}'.", 
                                  ObjectFactoryWrapperClassName, FrameworkAssemblyName);
            }
            catch (Exception e)
            {
                GlobalLog.LogError(e, "ObjectFactoryTools.GenerateObjectFactoryConfiguration encountered an error.");
            }
            finally
            {
                // Unloading releases Framework and the other assemblies loaded from the target folder.
                if (applicationDomain != null)
                {
                    AppDomain.Unload(applicationDomain);
                }
            }
            
            // Every caught exception is logged and ends here as false, and nothing is rethrown to
            // the caller.
            return false;
        }

        /// <summary>
        /// A null categories string throws here, and that exception is caught by the general
        /// handler as a failure.
        /// </summary>
        private static string[] ExtractOrderedCategories(string categories)
        {
            // Empty entries are dropped, so "a,,b," gives ["a","b"], but whitespace around names
            // is kept, so "a, b" gives ["a"," b"].
            return categories.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
