/*
 * Test hosts for the service: a Python SQL server and an aiosmtpd mail server, each started on a
 * port picked at construction and kept under one temporary folder. Tests build a database through
 * NewDatabase, run the service code, then read results through Sql, TakeMails and
 * EventLogMessages. The static reflection helpers reach the private clocks of EmailReminderProcess
 * and its SendEmailReminders method, so a test can stop the clocks and run a send at once. Dispose
 * kills both servers and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ClockTimer_Namespace;

namespace TT_Service.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in and Debian's aiosmtpd on free ports, each with a folder of its own,
    /// and gives each test an event log folder of its own (MONO_EVENTLOG_TYPE=local:folder).
    /// </summary>
    public class Hosts : IDisposable
    {
        /// <summary>
        /// Walked up from the test binaries' folder until a parent holds the SQL server script that
        /// the constructor starts.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "tt-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each port is only known to be free at the moment FreePort ran; it is released before the
        /// server binds it.
        /// </summary>
        public readonly int SqlPort = FreePort(), SmtpPort = FreePort();
        private readonly List<Process> Started = new List<Process>();

        public Hosts()
        {
            Start("python3", "\"" + Path.Combine(Root, "stubs", "sqlserver", "sqlserver.py") + "\" --port " + SqlPort + " --data \"" + Path.Combine(Folder, "sql") + "\"", SqlPort);
            // The Mailbox handler stores each message as a file in a Maildir under mail, whose new
            // folder TakeMails reads.
            Start("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + SmtpPort + " -c aiosmtpd.handlers.Mailbox \"" + Path.Combine(Folder, "mail") + "\"", SmtpPort);
        }

        public string Conn(string Database)
        {
            return "SERVER=127.0.0.1," + SqlPort + ";UID=sa;PWD=TruckTracker;DATABASE=" + Database + ";";
        }

        /// <summary>
        /// Opens a fresh connection per call and returns the first column of the first row, or null
        /// when there is no row.
        /// </summary>
        public object Sql(string Database, string Text)
        {
            using (SqlConnection conn = new SqlConnection(Conn(Database)))
            {
                conn.Open();
                return new SqlCommand(Text, conn).ExecuteScalar();
            }
        }

        // A database with its SMTP settings, its send time and two e-mail configurations.
        public string NewDatabase(string Times, string SMTPServer, string Recipients)
        {
            // A random name gives each caller a database of its own; configuration 1 gets one
            // history row and configuration 2 gets four over sites 20 and 21, the DefCode 5 row
            // being the one ServiceTests expects under Physicals.
            string Database = "TT" + Guid.NewGuid().ToString("N");
            Sql(Database, "UPDATE EmailSettings SET Times = '" + Times + "', EmailSendInterval = '24 hours', SMTPServer = '" + SMTPServer +
                "', SMTPPort = " + SmtpPort + ", FromAddress = 'tt@example.com';" +
                "INSERT INTO EmailConfig VALUES (1, 'Shop A', '" + Recipients + "'), (2, 'Shop B', 'c@example.com');" +
                "INSERT INTO EmailHistory (ID_EmailConfig, ID_Sites, SiteCode, DefCode, EntityCode, EmailMSG) VALUES " +
                "(1, 10, 'S10', 1, 'TRK1', 'Oil change due'), (2, 20, 'S20', 1, 'TRK2', 'PM due'), (2, 20, 'S20', 1, 'TRK2', 'Brakes due')," +
                "(2, 21, 'S21', 1, 'TRK3', 'Tires worn'), (2, 20, 'S20', 5, 'EMP1', 'Physical due');");
            return Database;
        }

        // The messages aiosmtpd has kept since the last call: headers, and the body decoded.
        public List<string> TakeMails()
        {
            List<string> Mails = new List<string>();
            string New = Path.Combine(Folder, "mail", "new");
            foreach (string File in Directory.Exists(New) ? Directory.GetFiles(New) : new string[0])
            {
                // Splitting once at the first blank line separates headers from body; the body is
                // taken to be base64 text of UTF-8.
                string[] Parts = System.IO.File.ReadAllText(File).Replace("\r\n", "\n").Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
                Mails.Add(Parts[0] + "\n\n" + Encoding.UTF8.GetString(Convert.FromBase64String(Parts[1].Trim())));
                // Deleting each file is what limits the next call to newer messages.
                System.IO.File.Delete(File);
            }
            return Mails;
        }

        public void NewEventLog()
        {
            // Points Mono's event log at a new folder, so later reads see only entries written
            // after this call; the variable is process-wide.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "log-" + Guid.NewGuid().ToString("N")));
        }

        public static List<string> EventLogMessages()
        {
            // Only entries whose source is the service's name are returned, in log order.
            if (!EventLog.Exists("Application")) return new List<string>();
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Where(e => e.Source == "Truck Tracker Service").Select(e => e.Message).ToList();
        }

        public static bool WaitFor(Func<bool> Condition, int Seconds)
        {
            for (DateTime End = DateTime.Now.AddSeconds(Seconds); !Condition() && DateTime.Now < End; )
            {
                Thread.Sleep(250);
            }
            // Checked once more after the deadline, so a condition met during the last sleep still
            // counts.
            return Condition();
        }

        public static object Field(object Owner, string Name)
        {
            // Reads a private instance field by name from the object's runtime type.
            return Owner.GetType().GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Owner);
        }

        internal static List<DateTime> SendTimes(EmailReminderProcess Process)
        {
            return (List<DateTime>)Field(Field(Process, "ctEmail"), "TimeList");
        }

        internal static void StopClocks(EmailReminderProcess Process)
        {
            ((ClockTimer)Field(Process, "ctEmail")).Enabled = false;
            ((ClockTimer)Field(Process, "ctUpdateTimesList")).Enabled = false;
        }

        // What a send time's TimePassed calls; the clocks are stopped first, so that they add no send of their own.
        internal static void SendEmailReminders(EmailReminderProcess Process)
        {
            StopClocks(Process);
            typeof(EmailReminderProcess).GetMethod("SendEmailReminders", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Process, new object[] { null, DateTime.Now });
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system choose a free loopback port, which is read and then
            // released.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }

        public static Process Start(string File, string Arguments)
        {
            return Process.Start(new ProcessStartInfo(File, Arguments) { UseShellExecute = false });
        }

        private void Start(string File, string Arguments, int Port)
        {
            Started.Add(Start(File, Arguments));
            // A server counts as started once it accepts a TCP connection; up to 30 seconds are
            // allowed.
            if (!WaitFor(() => Listening(Port), 30)) throw new Exception(File + " " + Arguments + " did not start");
        }

        private static bool Listening(int Port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", Port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static string FindRoot()
        {
            string Dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Dir, "stubs", "sqlserver", "sqlserver.py"))) Dir = Path.GetDirectoryName(Dir.TrimEnd('/'));
            return Dir;
        }

        public void Dispose()
        {
            foreach (Process p in Started)
            {
                // Each server is killed and waited for before the folder with its files is
                // deleted.
                p.Kill();
                p.WaitForExit();
            }
            Directory.Delete(Folder, true);
        }
    }
}
