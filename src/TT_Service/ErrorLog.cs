/*
 * Writes messages to the Windows Application event log under the "Truck Tracker Service" source.
 * The constructor registers that source if it is missing and sets up a shared EventLog. Each
 * WriteError overload then routes a message by ErrLogMode. Modes that include the event log write
 * to it, and the File, Debug and FileAndDebug modes write nothing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace TT_Service
{
    enum ErrLogMode { All, File, Debug, AppEventLog, FileAndAppEventLog, FileAndDebug, DebugAndAppEventLog };
    enum MsgType { Error, Information };
    enum ErrorResponse { Success, ConnectionFailure, ErrorWritingToFile, ErrorWritingToSystemLog, Unkown };

    /// <summary>
    /// Writes messages to the Windows Application event log.
    /// </summary>
    class ErrorLog
    {
        string strConn;
        /// <summary>
        /// This field is static, so all instances share one log, and each new ErrorLog replaces it.
        /// </summary>
        static EventLog AppSysLog;

        public ErrorLog(string SQLConnectionString)
        {
            strConn = SQLConnectionString;
            string strAppEventSource = "Truck Tracker Service";
            // Registering a source applies to the whole machine, so later constructions find it
            // already present and skip creating it.
            if (!EventLog.SourceExists(strAppEventSource)) EventLog.CreateEventSource(strAppEventSource, "Application");
            AppSysLog = new EventLog();
            AppSysLog.Source = strAppEventSource;
        }


        /// <summary>
        /// All, AppEventLog, DebugAndAppEventLog and FileAndAppEventLog write an entry of the given
        /// type. The default branch is reached only by values outside the enum, such as a cast
        /// integer, and it also writes.
        /// </summary>
        public void WriteError(ErrLogMode Mode, string ErrMsg, EventLogEntryType MessageType)
        {
            switch (Mode)
            {
                case ErrLogMode.All:
                    {
                        WriteAppEventLog(ErrMsg, MessageType);
                        break;
                    }
                case ErrLogMode.AppEventLog:
                    {
                        WriteAppEventLog(ErrMsg, MessageType);
                        break;
                    }
                case ErrLogMode.DebugAndAppEventLog:
                    {
                        WriteAppEventLog(ErrMsg, MessageType);
                        break;
                    }
                case ErrLogMode.FileAndAppEventLog:
                    {
                        WriteAppEventLog(ErrMsg, MessageType);
                        break;
                    }
                case ErrLogMode.File:
                    {
                        break;
                    }
                case ErrLogMode.Debug:
                    {
                        break;
                    }
                case ErrLogMode.FileAndDebug:
                    {
                        break;
                    }
                default:
                    {
                        WriteAppEventLog(ErrMsg, MessageType);
                        break;
                    }
            }
        }

        /// <summary>
        /// Routes the same way as the overload above, but every entry is written as Information.
        /// </summary>
        public void WriteError(ErrLogMode Mode, string ErrMsg)
        {
            switch (Mode)
            {
                case ErrLogMode.All:
                    {
                        WriteAppEventLog(ErrMsg, EventLogEntryType.Information);
                        break;
                    }
                case ErrLogMode.AppEventLog:
                    {
                        WriteAppEventLog(ErrMsg, EventLogEntryType.Information);
                        break;
                    }
                case ErrLogMode.DebugAndAppEventLog:
                    {
                        WriteAppEventLog(ErrMsg, EventLogEntryType.Information);
                        break;
                    }
                case ErrLogMode.FileAndAppEventLog:
                    {
                        WriteAppEventLog(ErrMsg, EventLogEntryType.Information);
                        break;
                    }
                case ErrLogMode.File:
                    {
                        break;
                    }
                case ErrLogMode.Debug:
                    {
                        break;
                    }
                case ErrLogMode.FileAndDebug:
                    {
                        break;
                    }
                default:
                    {
                        WriteAppEventLog(ErrMsg, EventLogEntryType.Information);
                        break;
                    }
            }
        }

        [Conditional("DEBUG")]
        void WriteDebug(string ErrMsg)
        {
        }

        /// <summary>
        /// Calls to this method take effect only when the calling code is built with the DEBUG
        /// symbol defined.
        /// </summary>
        [Conditional("DEBUG")]
        void WriteFile(string ErrMsg)
        {
            try
            {
                    string BinDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\",@"");
                    BinDir += @"\Truck Tracker Service.Log";
                    using (StreamWriter sw = File.AppendText(BinDir))
                    {
                        // Each line takes the form "[timestamp] message", with the timestamp in
                        // the current culture's default format.
                        sw.WriteLine("[" + DateTime.Now.ToString() + "] " + ErrMsg);
                    }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any exception from the event log is caught and dropped, so a failed write never reaches
        /// the caller.
        /// </summary>
        void WriteAppEventLog(string ErrMsg, EventLogEntryType elet)
        {
            try
            {
                AppSysLog.WriteEntry(ErrMsg, elet);
            }
            catch (Exception)
            {
            }
        }
    }

    
    }
