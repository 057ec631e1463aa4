namespace Installer.InstallerUtil
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// This will store the Installation logs for proper debugging in Customer scenario
    /// </summary>
    public static class GlobalLog
    {
        /// <summary>
        /// Apostrophes are escaped so the minutes and seconds appear as literal quote characters,
        /// giving names like InstLog__2024-01-05_14'03'09.xml with no colons, which file names
        /// cannot hold.
        /// </summary>
        private const string FILENAME_DATE_FORMAT = "yyyy-MM-dd_HH\\'mm\\'ss";
        private const string LOG_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";
        
        /// <summary>
        /// Sensitive strings that shouldn't be logged
        /// </summary>
        private static List<string> _stringsToMask = new List<string>();

        /// <summary>
        /// Log File Name
        /// </summary>
        private static string _logFileName = null;

        /// <summary>
        /// Option for Logging section
        /// </summary>
        private static bool _isLogDebug = true;
        private static bool _isLogMsi = true;

        /// <summary>
        /// Log File Name
        /// </summary>
        private static string _logFileNameTemplate = "InstLog_";
        /// <summary>
        /// The Log will be stored in the temp folder
        /// </summary>
        private static readonly XElement XInstLogStripped = new XElement("InstLog");
        private static readonly XmlWriterSettings WriterSettings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "\t",
            NewLineChars = "\r\n",
            NewLineOnAttributes = true,
            CheckCharacters = false
        };
        /// <summary>
        /// The enums for log level
        /// </summary>
        public enum LogLevel
        {
            SetupLog,
            Info,
            Warning,
            Error,
            Fatal,
            Msi,
            Debug
        }

        /// <summary>
        /// Does this Installation component contain Errors
        /// </summary>
        public static bool Error = false;

        /// <summary>
        /// Bind the Static Constructor so that PM Installer can call Logging mechanism
        /// </summary>
        static GlobalLog()
        {
            // The delegates are stored in AppDomain data under fixed keys so code that cannot
            // reference this assembly can still fetch and invoke them; the key names and delegate
            // signatures must stay in step with that code.
            Action<Exception, string, object[]> logErrorAction = LogError;
            AppDomain.CurrentDomain.SetData("PM_INST_GLOBAL_LOG_ERROR", logErrorAction);

            Action<string, object[]> logInfoAction = LogInfo;
            AppDomain.CurrentDomain.SetData("PM_INST_GLOBAL_LOG_INFO", logInfoAction);

            Action<string, object[]> logWarningAction = LogWarning;
            AppDomain.CurrentDomain.SetData("PM_INST_GLOBAL_LOG_WARNING", logWarningAction);
        }

        /// <summary>
        /// Helper method for setting the value of MaskedList
        /// </summary>
        /// <param name="stringToMask"></param>
        public static void AddStringToMask(string stringToMask)
        {
            if (_stringsToMask == null)
            {
                _stringsToMask = new List<string>();
            }

            // Empty strings are refused because replacing an empty string would throw in
            // MaskString.
            if (!string.IsNullOrEmpty(stringToMask))
            {
                _stringsToMask.Add(stringToMask);
            }
        }

        /// <summary>
        /// Option for Logging section
        /// </summary>
        public static void SetLogOptionBySetupXml(XElement xLogOption)
        {
            // Do nothing
            if (xLogOption == null)
            {
                return;
            }

            // Log File Name Template
            XElement xLogFileTemplate = xLogOption.Element("LogFileTemplate");
            if (xLogFileTemplate != null)
            {
                string logFileName = xLogFileTemplate.Value;
                // An empty LogFileTemplate keeps the current template.
                if (logFileName != null && logFileName != string.Empty)
                {
                    _logFileNameTemplate = logFileName;
                }
            }

            // log on/off section
            XElement xLogSwitch = xLogOption.Element("Switch");
            if (xLogSwitch != null)
            {
                // If log switch exist, check the value
                _isLogDebug = CheckSwitchOnOff(xLogSwitch, "Debug");
                _isLogMsi = CheckSwitchOnOff(xLogSwitch, "Msi");
            }
        }

        /// <summary>
        /// If there is no log section in the setup.xml, the log switch is true
        /// if there is log section, the value is trimmed. Only two valid strings
        /// is "On" and "Off". Will degenerate other value to true and log an error
        /// message.
        /// </summary>
        /// <param name="xLogSwitch"></param>
        /// <param name="nameOfSwitch"></param>
        private static bool CheckSwitchOnOff(XElement xLogSwitch, string nameOfSwitch)
        {
            XElement switchName = xLogSwitch.Element(nameOfSwitch);
            if (switchName != null)
            {
                string switchValue = switchName.Value;
                // If log switch exist, only On and Off is acceptible
                if (switchValue != null && switchValue != string.Empty)
                {
                    if (switchValue == "On")
                    {
                        return true;
                    }

                    if (switchValue == "Off")
                    {
                        return false;
                    }

                    // Invalid Value, not on/off, log error message and turn on the log
                    Log("SetLogOptionBySetupXml function", LogLevel.Error,
                        "In setup.xml. <Log> switch should contains value either On or Off, now it contains invalid value. Attach the LogSwitch part of setup.xml", xLogSwitch);

                    return true;
                }
            }

            // Switch does not exist or is empty, turn on
            return true;
        }

        /// <summary>
        /// GetLogFileName
        /// </summary>
        public static string GetLogFileName()
        {
            return LogFileName;
        }

        /// <summary>
        /// Clear In-Memory Log
        /// </summary>
        public static void ClearLog()
        {
            // Removes attributes as well as entries, and the file keeps its old contents until the
            // next entry is written.
            lock (typeof(GlobalLog))
            {
                XInstLogStripped.RemoveAll();
            }
        }

        /// <summary>
        /// Name of the log file. Attach Time to the log file name
        /// </summary>
        private static string LogFileName
        {
            get
            {
                if (_logFileName == null)
                {
                    // The file name uses local time taken the first time it is read.
                    string fileNameDate = DateTime.Now.ToString(FILENAME_DATE_FORMAT);
                    string directoryName = Path.GetTempPath();
                    // The template and date are joined with an underscore, so the default template
                    // already ending in one yields a double underscore.
                    string fileName = $"{_logFileNameTemplate}_{fileNameDate}.xml";
                    _logFileName = Path.Combine(directoryName, fileName);
                }

                return _logFileName;
            }
            // Only the first assignment sticks, so after the name is built or set once the same
            // file is reused for the whole process.
            set // Update at first time
            {
                if (_logFileName != null)
                {
                    return;
                }

                _logFileName = value;
            }
        }

        /// <summary>
        /// Log for Anonymous
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="errorFromCaller"></param>
        public static void LegacySetupLog(string msg, bool errorFromCaller)
        {
            Error = errorFromCaller;
            // The Error field is overwritten, not accumulated, so a later call with false clears
            // an earlier true.
            LogLevel level = Error ? LogLevel.Error : LogLevel.SetupLog;

            Log("LegacySetupLog", level, msg, null);
        }

        /// <summary>
        /// Adds an attribute to the root element of the log
        /// </summary>
        /// <param name="propertyName">like INSTALL_SUCCESS</param>
        /// <param name="propertyValue">like True</param>
        public static void AddLogAttribute(string propertyName, string propertyValue)
        {
            try
            {
                // An invalid XML name or an attribute already on the root throws; it is logged at
                // Debug level and the attribute is skipped.
                var xAttribute = new XAttribute(propertyName, propertyValue);
                lock (typeof(GlobalLog))
                {
                    XInstLogStripped.Add(xAttribute);
                }
            }
            catch (Exception ex)
            {
                Log("LogSystem", LogLevel.Debug, "AddLogAttribute has exception" + ex, null);
            }
        }

        /// <summary>
        /// LogError in format. Helper to the Log method
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void LogError(string format, params object[] args)
        {
            Log(LogLevel.Error, null, format, args);
        }

        /// <summary>
        /// LogError in detail information. Helper to the Log method
        /// </summary>
        /// <param name="ex">problem details</param>
        /// <param name="format">format of this statement</param>
        /// <param name="args">arguments to be used in this format</param>
        public static void LogError(Exception ex, string format, params object[] args)
        {
            Log(LogLevel.Error, ex, format, args);
        }

        /// <summary>
        /// Log in format at the given level. Helper to the Log method
        /// </summary>
        /// <param name="level">debug level</param>
        /// <param name="format">format of this statement</param>
        /// <param name="args">arguments to be used in this format</param>
        public static void Log(LogLevel level, string format, params object[] args)
        {
            Log(level, null, format, args);
        }

        /// <summary>
        /// LogInfo in format. Helper to the Log method
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void LogInfo(string format, params object[] args)
        {
            Log(LogLevel.Info, null, format, args);
        }

        /// <summary>
        /// LogWarning in format. Helper to the Log method
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void LogWarning(string format, params object[] args)
        {
            Log(LogLevel.Warning, null, format, args);
        }

        /// <summary>
        /// Log is the main function we'll be using to log our calls to the XML format.
        /// </summary>
        /// <param name="level">debug level</param>
        /// <param name="ex">problem details</param>
        /// <param name="format">format of this statement</param>
        /// <param name="args">arguments to be used in this format</param>
        public static void Log(LogLevel level, Exception ex, string format, params object[] args)
        {
            try
            {
                _Log(level, ex, format, args);
            }
            catch (Exception e)
            {
                // Let's not fail because of Logging Issues.
                ProduceErrorOnFailedLogStatement(e, format);
            }
        }

        /// <summary>
        /// When Logging Statement failed. Catch this error
        /// </summary>
        private static void ProduceErrorOnFailedLogStatement(Exception ex, string format)
        {
            StringBuilder finalException = new StringBuilder();
            try
            {
                finalException.AppendLine(
                    "GlobalLog.Log encountered a problem. This is a developer problem and should not occur in the field.");

                finalException.AppendFormat("Log message '{0}'. Problem details: {1}", format, ex);
                finalException.AppendLine();

                FireLogEvent(GetLogXml("Global Log", LogLevel.Error, finalException.ToString(), null));
            }
            catch (Exception e)
            {
                // If building the fallback entry also fails, this goes straight to _Log, skipping
                // the catch in Log, so an exception here reaches the original caller.
                _Log(LogLevel.Error, e, "Total Failure of Logging.");
            }
        }

        /// <summary>
        /// Log the message. Ensure that no sensitive details are being recorded.
        /// </summary>
        private static void _Log(LogLevel level, Exception ex, string format, params object[] args)
        {
            // Registered secrets are masked in GetLogXml, after the exception is appended.
            string messageToLog = string.Format(format, args);
            if (ex != null)
            {
                if (ex.InnerException == null)
                {
                    messageToLog = string.Format("{0} - Problem details: {1}\n{2}", messageToLog, ex.Message, ex);
                }
                else
                {
                    messageToLog = string.Format("{0} - Problem details: {1}, extra details: {2}\n{3}",
                                                 messageToLog, ex.Message, ex.InnerException, ex);
                }
            }

            messageToLog = RemoveInvalidXmlCharacters(messageToLog);
            FireLogEvent(GetLogXml("Anonymous", level, messageToLog, null));
        }

        /// <summary>
        /// Sometimes exception may bring invalid characters to the InstallLog
        /// </summary>
        public static string RemoveInvalidXmlCharacters(string input)
        {
            if (input == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            // Characters that XML 1.0 forbids, such as most control characters, are dropped
            // instead of escaped; both halves of a surrogate pair are kept.
            foreach (char character in input.Where((c, index) => XmlConvert.IsXmlChar(c) || char.IsSurrogatePair(input, index)
                                                                 || index > 0 && char.IsSurrogatePair(input, index - 1)))
            {
                sb.Append(character);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Log the message. Ensure that no sensitive details are being recorded.
        /// </summary>
        /// <param name="msg">message</param>
        /// <param name="level">debug level</param>
        /// <param name="attached">attached API, anonymous</param>
        public static void Log(LogLevel level, string msg, XElement attached)
        {
            FireLogEvent(GetLogXml("Anonymous", level, msg, attached));
        }

        /// <summary>
        /// Log a message with specific sender
        /// </summary>
        /// <param name="senderName">
        /// the name of the caller
        /// </param>
        /// <param name="level">debug level</param>
        /// <param name="msg"> The Message </param>
        /// <param name="attached">attached API</param>
        public static void Log(string senderName, LogLevel level, string msg, XElement attached)
        {
            FireLogEvent(GetLogXml(senderName, level, msg, attached));
        }

        /// <summary>
        /// Log will call back into the GetLogXml API to create an XML element to be logged
        /// </summary>
        /// <param name="caller">caller API</param>
        /// <param name="level">debug level</param>
        /// <param name="msg">message</param>
        /// <param name="attached">attached API</param>
        public static void Log(object caller, LogLevel level, string msg, XElement attached)
        {
            // Throws if caller is null; the exception is not caught here.
            FireLogEvent(GetLogXml(caller.GetType().ToString(), level, msg, attached));
        }

        /// <summary>
        /// masked the sensitive string as ****
        /// </summary>
        private static string MaskString(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return "";
            }

            string maskedMessage = message;
            // Replacement follows registration order, so a secret that contains an earlier
            // registered secret may be left partly visible once the shorter one is replaced.
            foreach (var s in _stringsToMask)
            {
                if (maskedMessage.Contains(s))
                {
                    maskedMessage = maskedMessage.Replace(s, "****");
                }
            }

            return maskedMessage;
        }

        /// <summary>
        /// Returns a formatted Log XML memeber for writing.
        /// </summary>
        /// <param name="callerName"></param>
        /// <param name="level"></param>
        /// <param name="msg"></param>
        /// <param name="xAttach"></param>
        private static XElement GetLogXml(string callerName, LogLevel level, string msg, XElement xAttach)
        {
            string logDate = DateTime.Now.ToString(LOG_DATE_FORMAT);
            // Level is written as the enum name, which FireLogEvent compares against to filter
            // Debug and Msi entries.
            var xLog = new XElement("Log", new XAttribute("Sender", callerName), new XAttribute("Level", level), new XAttribute("Time", logDate));
            if (msg != null)
            {
                // Every entry's message passes here, so registered secrets are masked for all overloads.
                xLog.Add(new XAttribute("Message", MaskString(msg)));
            }

            if (xAttach != null)
            {
                xLog.Add(xAttach);
            }

            return xLog;
        }

        /// <summary>
        /// The helper to turn the log element's sensitive data masked
        /// </summary>
        /// <param name="msg"></param>
        private static void StripSensitiveContent(XElement msg)
        {
            if (msg == null)
            {
                return;
            }

            // Iterate through all the attributes
            foreach (XAttribute ea in msg.Attributes())
            {
                StripXAttribute(ea, "Password=\"");
                StripXAttribute(ea, "Password1=\"");
                StripXAttribute(ea, "Password2=\"");
                StripXAttribute(ea, "Password3=\"");
                StripXAttribute(ea, "Pwd=\"");
                StripXAttribute(ea, "ConnectionString=\"");
                StripXAttribute(ea, "Password>");
                StripXAttribute(ea, "Pwd>");
                StripXAttribute(ea, "connectionString>");
                StripXAttribute(ea, "Pwd=");
                StripXAttribute(ea, "password= ");
                StripXAttribute(ea, "password:");
            }

            // Now the Element name and values
            StripXElement(msg, "Password");
            StripXElement(msg, "Password1");
            StripXElement(msg, "Password2");
            StripXElement(msg, "Password3");
            StripXElement(msg, "Pwd");
            StripXElement(msg, "connectionString");
            StripXElement(msg, "phrase");

            // Now the Element values
            if (!string.IsNullOrWhiteSpace(msg.Value))
            {
                // Only leaf elements are checked, so one match replaces a leaf's whole text, not
                // just the secret part.
                List<XElement> childElementList = GetListOfChildElements(msg);

                if (childElementList.Count > 0)
                {
                    foreach (XElement childElement in childElementList)
                    {
                        StripXElementValue(childElement, "Password=");
                        StripXElementValue(childElement, "Pwd=");
                        StripXElementValue(childElement, "Password=N'");
                        StripXElementValue(childElement, "User Id=");
                        StripXElementValue(childElement, "Uid=");
                        StripXElementValue(childElement, "-P ");
                        StripXElementValue(childElement, "-U ");
                    }
                }
            }

            // Check all the nested elements
            foreach (XElement ee in msg.Elements())
            {
                // The recursion repeats the leaf scan on each child, so deep trees are visited
                // many times; results are the same, only slower.
                StripSensitiveContent(ee);
            }
        }

        /// <summary>
        /// Reads the element tree and returns only the innermost elements as a list
        /// </summary>
        private static List<XElement> GetListOfChildElements(XElement inElement)
        {
            List<XElement> elementList = new List<XElement>();

            if (!inElement.HasElements)
            {
                elementList.Add(inElement);
            }
            else
            {
                foreach (XElement childElement in inElement.Elements())
                {
                    elementList.AddRange(GetListOfChildElements(childElement));
                }
            }

            return elementList;
        }

        /// <summary>
        /// Finds the specific sensitive attributes and sets their value to be ****
        /// </summary>
        private static void StripXAttribute(XAttribute inAttribute, string stripString)
        {
            // The attribute's full text is name="value", so these patterns can match on either the
            // name or the value, and the match ignores case.
            if ((inAttribute.ToString().IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0)
                && (!string.IsNullOrEmpty(inAttribute.Value)))
            {
                inAttribute.Value = "*****";
            }
        }

        /// <summary>
        /// Finds the specific sensitive elements and sets their value to be ****
        /// </summary>
        private static void StripXElement(XElement inElement, string stripString)
        {
            // A substring match on the name, so any element whose name contains Password, for
            // example NewPassword, is masked too.
            if ((inElement.Name.ToString().IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0)
                && (!string.IsNullOrEmpty(inElement.Value)))
            {
                inElement.Value = "*****";
            }
        }

        /// <summary>
        /// Finds if the element contains sepecific string and sets the value to be ****
        /// </summary>
        private static void StripXElementValue(XElement inElement, string stripString)
        {
            if (!string.IsNullOrWhiteSpace(inElement.Value)
                && inElement.Value.IndexOf(stripString, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                inElement.Value = "*****";
            }
        }

        /// <summary>
        /// Write out the log into the file. Where we no longer need to tell the caller
        /// about what is being logged.
        /// </summary>
        private static void FireLogEvent(XElement xLog)
        {
            // Debug and Msi entries are dropped before they reach memory or the file, so switching
            // them off saves nothing of them for later.
            if (xLog.Attribute("Level")?.Value == LogLevel.Debug.ToString() && !_isLogDebug)
            {
                return;
            }

            if(xLog.Attribute("Level")?.Value == LogLevel.Msi.ToString() && !_isLogMsi)
            {
                return;
            }

            // A copy is stripped and stored, so the caller's element and any attached XElement
            // keep their unmasked values.
            XElement strippedXLog = new XElement(xLog);

            // Mask out sensitive data
            StripSensitiveContent(strippedXLog);

            try
            {
                // Every call rewrites the whole in-memory log to the file, so the file always
                // holds all entries kept since the last ClearLog; the lock stops two writers from
                // opening the same file at once, and the log from changing while it is written.
                lock (typeof(GlobalLog))
                {
                    XInstLogStripped.Add(strippedXLog);
                    using (XmlWriter writer = XmlWriter.Create(LogFileName, WriterSettings))
                    {
                        XInstLogStripped.WriteTo(writer);
                        writer.Close();
                    }
                }
            }
            catch(Exception)
            {
                // ignored
            }
        }
    }
}
