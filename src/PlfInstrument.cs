/*
 * Records client instrumentation messages and provides writers for a tab-separated log file, the
 * Windows event log and the debug output. InstrumentData reads an XML document from the request
 * body. It takes the user, role, OU and key attributes from the root and writes one log line per
 * child element through InternalWriteToLogFile, to a path chosen by the segmentation name. The log
 * mode field is only read and set here, and none of the writers shown consult it. Exceptions in
 * InstrumentData and in the file and event-log writers are caught and ignored, so callers see no
 * error.
 */
using System;
using System.Web;
using System.Xml;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Xml.Serialization;
using Norvano.VW.RT.Web.Core;

namespace Norvano.VW.Plf.Web.Core
{
    public static class PlfInstrument
    {
        /// <summary>
        /// Starts as eventlog. SetLogMode keeps only default, file or eventlog in any case and maps
        /// anything else to file.
        /// </summary>
        private static string logMode = "eventlog";

        /// <summary>
        /// A root with u, r, ou and key attributes and child elements carrying c, sv and ds yields
        /// one line per child, in the same ten columns as the header written when the log file is
        /// created.
        /// </summary>
        public static void InstrumentData()
        {
            string strSegmentationName = CommonFuncs.GetSegmentationName();

            #region
            try {
                XmlDocument xDom = new XmlDocument();
                // Load consumes the request input stream. An empty or malformed body throws, and
                // control goes to the catch below with nothing logged.
                xDom.Load(HttpContext.Current.Request.InputStream);

                if (xDom.DocumentElement != null) {
                    String serverAddress = HttpContext.Current.Request.ServerVariables["LOCAL_ADDR"];
                    String clientAddress = HttpContext.Current.Request.ServerVariables["REMOTE_HOST"];

                    String userName = xDom.DocumentElement.GetAttribute("u");
                    String roleName = xDom.DocumentElement.GetAttribute("r");
                    String ouInstance = xDom.DocumentElement.GetAttribute("ou");
                    String messageKey = xDom.DocumentElement.GetAttribute("key");
                    // The timestamp is taken once per request, so every line from one post shares
                    // the same time.
                    String currentTime = DateTime.Now.ToString();
                    XmlElement eMessage;
                    string sLogFilePath = string.Empty;
                    if (!string.IsNullOrEmpty(strSegmentationName))
                    {
                        // With a segmentation name X, the log goes under PlfLogs in a folder named
                        // X, otherwise directly under PlfLogs. No directory is created here, so an
                        // absent folder makes the write throw inside InternalWriteToLogFile, where
                        // it is caught.
                        sLogFilePath = HttpContext.Current.Server.MapPath("~\\\\PlfLogs\\\\" + strSegmentationName + "\\PlfSystem.log");
                    }
                    else
                    {
                        sLogFilePath = HttpContext.Current.Server.MapPath("~/PlfLogs/PlfSystem.log");
                    }
                    String logLine = string.Empty;
                    for (int i = 0; i < xDom.DocumentElement.ChildNodes.Count; i++) {
                        // The cast expects every child to be an element. A text or comment child
                        // throws InvalidCastException, which ends the loop for the remaining
                        // children.
                        eMessage = (XmlElement)xDom.DocumentElement.ChildNodes[i];
                        if (eMessage != null) {
                            logLine = String.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}"
                                                             , messageKey
                                                             , userName
                                                             , roleName
                                                             , ouInstance
                                                             , currentTime
                                                             , clientAddress
                                                             , serverAddress
                                                             , eMessage.GetAttribute("c")
                                                             , eMessage.GetAttribute("sv")
                                                             , eMessage.GetAttribute("ds"));
													
                            // Each line opens and closes the file separately, so a post with n
                            // children makes n appends.
                            InternalWriteToLogFile(sLogFilePath, logLine, string.Empty);
                        }
                    }
                }
            }
            catch (Exception objException) {
            }
            #endregion
        }

        public static String GetLogMode()
        {
            return logMode;
        }

        /// <summary>
        /// Comparison ignores case, but the value is stored as given, so Eventlog stays Eventlog.
        /// Null or any other string becomes file.
        /// </summary>
        public static void SetLogMode(String value)
        {
            if (String.Compare(value, "default", true) == 0 ||
                String.Compare(value, "file", true) == 0 ||
               (String.Compare(value, "eventlog", true) == 0))
                logMode = value;
            else
                logMode = "file";
        }

        /// <summary>
        /// Makes sure the source is registered to the dedicated log before writing. If that log
        /// does not exist, an existing source is deleted and re-created under it; otherwise a
        /// missing source is created. Severity 0 or below maps to Information, 1 to Warning and
        /// above 1 to Error.
        /// </summary>
        public static void InternalWriteToEventLog(String source, int processInstance, String message, int severity)
        {
            try
            {

                String vwEventLogName = "VirtualWorks";
                using (EventLog eventLog = new EventLog())
                {
                    if (!EventLog.Exists(vwEventLogName))  // if the VirtualWorks Log does not exist in the Event Log
                    {
                        if (EventLog.SourceExists(source))
                        {
                            EventLog.DeleteEventSource(source);                     // delete existing source
                        }
                        EventLog.CreateEventSource(source, vwEventLogName);
                    }
                    else if (!EventLog.SourceExists(source))
                    {
                        EventLog.CreateEventSource(source, vwEventLogName);
                    }

                    EventLogEntryType messageType = EventLogEntryType.Information;
                    eventLog.Source = source;
                    if (severity == 1)
                        messageType = EventLogEntryType.Warning;
                    else if (severity > 1)
                        messageType = EventLogEntryType.Error;

                    // processInstance becomes the event ID and severity the category. WriteEntry
                    // throws for an ID outside 0 to 65535, and the catch absorbs that.
                    eventLog.WriteEntry(message, messageType, processInstance, (short)severity);
                }
            }
            catch (Exception objException)
            {
            }
        }

        /// <summary>
        /// Sends a non-empty message to attached debuggers through a short-lived trace listener;
        /// null or empty messages are dropped.
        /// </summary>
        public static void InternalWriteToDebugWindow(String message)
        {
            if (!String.IsNullOrEmpty(message))
            {
                using (DefaultTraceListener outputListener = new DefaultTraceListener())
                {
                    outputListener.WriteLine(message);
                }
            }
        }

        /// <summary>
        /// filePrefix is used as the full file path and reserved is ignored. On first use the file
        /// gets banner lines and a tab-separated column header, then each call appends one line. An
        /// empty message writes nothing, not even the header.
        /// </summary>
        public static void InternalWriteToLogFile(String filePrefix, String message, String reserved)
        {
            try
            {
                String logFile = filePrefix;
                if (!String.IsNullOrEmpty(message))
                {
                    StreamWriter logFileWriter = null;
                    if (!File.Exists(logFile))
                    {
                        logFileWriter = new StreamWriter(logFile);
                        logFileWriter.WriteLine("Platform Extension User Interface Logger version 1.0.0.00 for Norvano VirtualWorks(R) .Net platform");
                        logFileWriter.WriteLine("Copyright (C) Norvano Systems Ltd. 2008. All rights reserved.");
                        logFileWriter.WriteLine();

                        String logHeader = "#MessageKey\t#UserName\t#RoleName\t#OuInstance\t#Time" +
                                                        "\t#Client\t#Host\t#MessageId\t#Severity\t#Message(s)";
                        logFileWriter.WriteLine(logHeader);
                        logFileWriter.Close();
                    }

                    // AppendText opens the file at its end, and closing right after flushes the
                    // line on every call.
                    logFileWriter = File.AppendText(logFile);
                    logFileWriter.WriteLine(message);
                    logFileWriter.Close();
                }
            }
            catch (Exception objException)
            {
            }
        }
    }
}
