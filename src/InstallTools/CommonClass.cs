using System;
using System.IO;
using System.Globalization;
using System.Resources;
using System.Threading;
using Microsoft.Win32;
using Installer.InstallerUtil;
using System.Runtime.InteropServices;
using System.Web;

namespace Installer.InstallTools
{
    /// <summary>
    /// Implementation of the I_CommonClass Interface
    /// </summary>
    public class CommonClass : I_CommonClass
    {
        /// <summary>
        /// Tells if this is a 64-bit OS
        /// </summary>
        public static bool osType64bit
        {
            get
            {
                // Open registry and check if the OS is 64 bit or 32 bit
                using (RegistryKey regkey
                    = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
                {
                    // Any value other than "x86" counts as 64-bit; a missing key or value throws a
                    // NullReferenceException.
                    return ((string) regkey.GetValue("PROCESSOR_ARCHITECTURE")).Equals("x86") == false;
                }
            }
        }



        /// <summary>
        /// Removes trailing null characters from the specified string.
        /// </summary>
        /// <param name="value"> The true string value </param>
        public static string RemoveWhiteSpace(String value)
        {
            // Null becomes an empty string, so callers such as UrlEncodeString can go on to call
            // Replace without a null check.
            if(string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            if(value.IndexOf('\0') < 0)
            {
                return value;
            }

            // Only trailing '\0' characters are removed, so "abc\0\0" becomes "abc" while embedded
            // ones stay.
            return value.TrimEnd(new Char[] {'\0'});
        }


        /// <summary>
        /// Turns the two-character escape text \r, \n or \t from resources into real control
        /// characters.
        /// </summary>
        private static string ReplaceNewlineReturnInFormatString(string inputFormatString)
        {
            if(string.IsNullOrEmpty(inputFormatString))
            {
                return string.Empty;
            }
            
            string strRet = inputFormatString;

            // The kinds are converted in the order \r, \n, \t, each branch passing its result on
            // for the kinds after it, so "a\r\nb" gets a real CR and LF.
            if(strRet.Contains(@"\r"))
            {
                //means there is a return in the format string
                string[] spliter = {@"\r"};
                string[] inputTokens = strRet.Split(spliter, StringSplitOptions.None);
                string rejoinedString = "";

                foreach(string s in inputTokens)
                {
                    rejoinedString += s;
                    rejoinedString += '\r';
                }

                // The loop appends one separator too many, and this removes it, so "a\rb" splits
                // into ["a","b"] and gives "a" + CR + "b".
                return ReplaceNewlineReturnInFormatString(rejoinedString.Substring(0, rejoinedString.Length - 1));
            }
            else
            {
                if(strRet.Contains(@"\n"))
                {
                    //means there is a new line in the format string
                    string[] spliter = {@"\n"};
                    string[] inputTokens = strRet.Split(spliter, StringSplitOptions.None);
                    string rejoinedString = "";

                    foreach( string s in inputTokens )
                    {
                        rejoinedString += s;
                        rejoinedString += '\n';
                    }

                    return ReplaceNewlineReturnInFormatString(rejoinedString.Substring( 0, rejoinedString.Length-1 ));
                }
                else
                {
                    if (strRet.Contains(@"\t"))
                    {
                        string[] spliter = { @"\t" };
                        string[] inputTokens = strRet.Split(spliter, StringSplitOptions.None);
                        string rejoinedString = "";

                        foreach (string s in inputTokens)
                        {
                            rejoinedString += s;
                            rejoinedString += '\t';
                        }

                        return rejoinedString.Substring(0, rejoinedString.Length - 1);
                    }
                }
            }

            return strRet;
        }


        /// <summary>
        /// Writes the customer name, company name and virtual root into the web config file.
        /// </summary>
        /// <param name="fileName">The web config file to update.</param>
        /// <param name="custName">The customer name.</param>
        /// <param name="companyName">The company name.</param>
        /// <param name="virtualRoot">The virtual root of the web application.</param>
        /// <returns>True if the file was updated, otherwise false.</returns>
        public bool UpdateWebConfig(string fileName, string custName, string companyName, string virtualRoot)
        {

            // sometimes it has some redundant part need to remove it
            fileName = RemoveWhiteSpace(fileName);
            

            try
            {
                // A locked file is retried inside TryReadFile, and any failure that remains falls
                // into the catch below and returns false.
                string strText = TryReadFile(fileName);

                custName = RemoveWhiteSpace(custName);
                companyName = RemoveWhiteSpace(companyName);
                virtualRoot = RemoveWhiteSpace(virtualRoot);

                // The names are URL-encoded with UTF-8 before they go into the attribute values,
                // so "A & B" becomes "A+%26+B".
                custName = HttpUtility.UrlEncode(custName, System.Text.Encoding.UTF8);
                companyName = HttpUtility.UrlEncode(companyName, System.Text.Encoding.UTF8);

                //*************************************************************
                //customer name
                strText = strText.Replace("<add key=\"Customer Name\" value=\"Not set.\"/>",
                                          "<add key=\"Customer Name\" value=\"" + custName + "\"/>");

                //Company name
                strText = strText.Replace("\t\t<add key=\"Customer ID\" value=\"Not set.\"/>",
                                          "\t\t<add key=\"Company Name\" value=\"" + companyName + "\"/>");


                //*************************************************************
                //new virtual root
                strText = strText.Replace("\t\t<add key=\"CommonFiles\" value=\"/IONEEM/webcontrols\"/>",
                                          "\t\t<add key=\"CommonFiles\" value=\"/" + virtualRoot + "/webcontrols\"/>");

                // After the first replacement the pattern no longer exists, so this second call
                // changes nothing.
                strText = strText.Replace("\t\t<add key=\"CommonFiles\" value=\"/IONEEM/webcontrols\"/>",
                                          "\t\t<add key=\"CommonFiles\" value=\"/" + virtualRoot + "/webcontrols\"/>");
                // Need to write the web config file now!
                File.WriteAllText(fileName, strText);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Escapes the XML special characters of the specified string.
        /// </summary>
        public string UrlEncodeString(string str)
        {
            // The characters are escaped as XML entities, not URL-encoded, and '&' must come first
            // so that the entities added later are not escaped again.
            str = RemoveWhiteSpace(str);

            str = str.Replace("&", "&amp;");
            str = str.Replace("<", "&lt;");
            str = str.Replace(">", "&gt;");
            str = str.Replace("'", "&apos;");
            str = str.Replace("\"", "&quot;");

            return str;
        }

        public string GetGeneralString(string strName)
        {
            strName = RemoveWhiteSpace(strName);
            if (GeneralStrings.ResourceManager == null)
            {
                // Unlike the other getters, a null ResourceManager is checked up front here
                // instead of being caught as an exception.
                throw new Exception("GeneralStrings.ResourceManager is null object");
            }

            try
            {
                // A name not found in the resources makes GetString return null, which
                // ReplaceNewlineReturnInFormatString turns into an empty string.
                return ReplaceNewlineReturnInFormatString(GeneralStrings.ResourceManager.GetString(strName));
            }
            catch (MissingManifestResourceException e)
            {
                throw new Exception("GeneralStrings Possible miss a string " + strName + " in resource : Exception " + e.Message, e);
            }
        }

        public string GetISDialogString(string strName)
        {
            strName = RemoveWhiteSpace(strName);

            try
            {
                return ReplaceNewlineReturnInFormatString(InstallShieldDialogs.ResourceManager.GetString(strName));
            }
            catch (ArgumentNullException nullExcept)
            {
                throw new Exception("GetISDialogString. InstallShieldDialogs has null resource. Exception is " + nullExcept.Message, nullExcept);
            }
            catch (MissingManifestResourceException e)
            {
                throw new Exception("GetISDialogString. InstallShieldDialogs Possible miss a string " + strName + " in resource : Exception " + e.Message, e);
            }
        }

        public string GetInstallerSetupLogString(string strName)
        {
            strName = RemoveWhiteSpace(strName);

            try
            {
                return ReplaceNewlineReturnInFormatString(InstallerErrors.ResourceManager.GetString(strName));
            }
            catch (ArgumentNullException nullExcept)
            {
                throw new Exception("GetInstallerSetupLogString. InstallerErrors.ResourceManager is null", nullExcept);
            }
            catch (MissingManifestResourceException e)
            {
                throw new Exception("GetInstallerSetupLogString. InstallerErrors may miss this string " + strName + " in resource : Exception " + e.Message, e);
            }
        }

        public string GetLogString(string strName)
        {
            strName = RemoveWhiteSpace(strName);
            try
            {
                return ReplaceNewlineReturnInFormatString(LogStrings.ResourceManager.GetString(strName));
            }
            catch (ArgumentNullException nullExcept)
            {
                throw new Exception("GetLogString. LogStrings.ResourceManager is null", nullExcept);
            }
            catch (MissingManifestResourceException e)
            {
                throw new Exception("GetLogString. LogStrings may miss this string " + strName + " in resource : Exception " + e.Message, e);
            }
        }

        /// <summary>
        /// Returns the log string with the specified name, formatted with the given arguments.
        /// </summary>
        /// <param name="strName">The name of the log string.</param>
        /// <param name="Args">The format arguments.</param>
        /// <returns>The formatted log string.</returns>
        public string GetLogString(String strName, params Object[] Args)
        {
            // A missing name gives an empty format, so the arguments are silently dropped.
            string strFormat = GetLogString(strName);

            return String.Format(strFormat, Args);
        }

        /// <summary>
        /// Since we support many languages so we need this API to change the language during the setup processing.
        /// </summary>
        /// <param name="langID"> The internal ID CultureInfo required Once we create a specific culture</param>
        public void SetCultureInfoID(Int32 langID)
        {
            // Only the UI culture changes, so resource lookups follow the new language while
            // number and date formatting do not.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(langID); // 0x0809 english 2052 chinese gb2312
        }


        /// <summary>
        /// This function was created to solve the problem of intermittently locked config files.
        /// The function will attempt to read the contents of a file a specified number of times and return the first one
        /// that succeeds.  If all attempts fail because the file is locked the exception from the last attempt is thrown.
        /// If any other exception is encountered then no additional attempts are made and the exception thrown.
        /// </summary>
        /// <param name="fullFilePath">The full path of the file to read.</param>
        /// <returns>The contents of the file.</returns>
        public static string TryReadFile(string fullFilePath)
        {
            // Locks are tried at most 5 times with a 5 second pause after each, so the worst case
            // is about 25 seconds before throwing, with the last pause spent just before that
            // throw.
            int maxAttempts = 5;
            int attempts = 0;
            Exception fileLockedException = null;//if we fail because the file is locked we will store the last exception and throw it

            while (attempts < maxAttempts)
            {
                try
                {
                    return File.ReadAllText(fullFilePath);
                }
                catch (IOException exception)
                {
                    //It's silly but the .NET library throws the same exception for file locked or doesn't exist.
                    //So we need to check the explicit error code.
                    if (IsFileLocked(exception))
                    {
                        fileLockedException = exception;//store for subsequent throw
                        attempts++;
                        GlobalLog.Log(GlobalLog.LogLevel.Warning, LogStrings.Installation_FileLockedAttempt, fullFilePath);
                        Thread.Sleep(5000);
                        continue;
                    }

                    //it's not a file locked exception
                    throw;
                }
            }

            // The loop only exits after a locked attempt, so this exception is never null here.
            throw fileLockedException;
        }

        /// <summary>
        /// Returns true if the exception is due to a locked file.
        /// </summary>
        /// <param name="exception">The exception to inspect.</param>
        /// <returns>True if the file is locked, otherwise false.</returns>
        private static bool IsFileLocked(IOException exception)
        {
            // The low 16 bits of the HRESULT hold the Win32 code, and 32 and 33 are the sharing
            // and lock violations.
            int errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
            return errorCode == 32 || errorCode == 33;
        }
    }
}
