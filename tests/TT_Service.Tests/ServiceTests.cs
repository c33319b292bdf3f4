/*
 * Runs EmailReminderProcess, ProcessEmail, ErrorLog and the built service against the SQL and SMTP
 * servers from Hosts, which xUnit shares across the class through IClassFixture. Each test builds
 * its own database, then checks send times, the mails aiosmtpd kept, rows in EmailHistory and
 * EmailErrorLog, and the service's event log entries. Several tests stop the clocks and call
 * SendEmailReminders through reflection, so sends happen when the test asks. One test waits for a
 * real send minute, and one runs the service under mono-service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace TT_Service.Tests
{
    public class ServiceTests : IClassFixture<Hosts>
    {
        private readonly Hosts h;

        public ServiceTests(Hosts Hosts)
        {
            // xUnit builds a new instance for each test, so each one starts with a fresh event log
            // and an empty mailbox.
            h = Hosts;
            h.NewEventLog();
            h.TakeMails();
        }

        [Fact]
        public void SendTimesAreSetEveryIntervalThroughTheDay()
        {
            string Db = h.NewDatabase("07:00", "127.0.0.1", "a@example.com");
            h.Sql(Db, "UPDATE EmailSettings SET EmailSendInterval = '6 hours'");
            EmailReminderProcess erp = new EmailReminderProcess(h.Conn(Db), false);
            Hosts.StopClocks(erp);
            // From 07:00 every 6 hours gives 07:00, 13:00, 19:00 and, wrapping past midnight,
            // 01:00, all dated 0001-01-01; the interval is logged in minutes, 6 × 60 = 360.
            Assert.Equal(new[] { 7, 13, 19, 1 }.Select(Hour => new DateTime(1, 1, 1, Hour, 0, 0)), Hosts.SendTimes(erp));
            Assert.Contains("Email Interval: \"360\"", Hosts.EventLogMessages());
        }

        [Fact]
        public void EmptyTimesDisablesReminders()
        {
            EmailReminderProcess erp = new EmailReminderProcess(h.Conn(h.NewDatabase("", "127.0.0.1", "a@example.com")), false);
            Hosts.StopClocks(erp);
            Assert.Contains("Email Reminders Disabled", Hosts.EventLogMessages());
        }

        [Fact]
        public void NoDatabaseServerLeavesTheMidnightSendTime()
        {
            // A free port has nothing listening, so every database call fails.
            EmailReminderProcess erp = new EmailReminderProcess("SERVER=127.0.0.1," + Hosts.FreePort() + ";UID=sa;PWD=TruckTracker;DATABASE=TruckTracker;", false);
            Hosts.StopClocks(erp);
            Assert.Contains(Hosts.EventLogMessages(), m => m.StartsWith("Database Access Exception, Adding Email Times"));
            // Without the database the send times fall back to midnight alone.
            Assert.Equal(new[] { new DateTime(1, 1, 1, 0, 0, 0) }, Hosts.SendTimes(erp));
        }

        [Fact]
        public void RemindersGoOutAtTheSendTimeOneMessagePerConfiguration()
        {
            while (DateTime.Now.Second > 35) Thread.Sleep(500);
            // The send time is the current minute, and the wait above leaves at least 24 seconds
            // of it; the recipient list with blanks and both separators should still give two
            // addresses.
            string Db = h.NewDatabase(DateTime.Now.ToString("HH:mm"), "127.0.0.1", "a@example.com; ;b@example.com, ");
            EmailReminderProcess erp = new EmailReminderProcess(h.Conn(Db), false);
            string Done = "E-mail Processing For Database TruckTracker Completed successfully.";
            Assert.True(Hosts.WaitFor(() => Hosts.EventLogMessages().Contains(Done), 40));
            List<string> Mails = h.TakeMails();
            // One message goes out per e-mail configuration: Shop A's single row, and Shop B's
            // four rows over two sites and two kinds.
            Assert.Equal(2, Mails.Count);
            string ShopA = Mails.Single(m => m.Contains("Subject: Truck Tracker Reminder - Shop A\n"));
            foreach (string Part in new[] { "To: a@example.com, b@example.com", "<b>PM Reminders</b>", "Vehicle Code : TRK1 - Site: S10", "Oil change due" })
            {
                Assert.Contains(Part, ShopA);
            }
            string ShopB = Mails.Single(m => m.Contains("Subject: Truck Tracker Reminder - Shop B\n"));
            foreach (string Part in new[] { "To: c@example.com", "<b>PM Reminders</b>", "Vehicle Code : TRK2 - Site: S20", "PM due", "Brakes due",
                "Vehicle Code : TRK3 - Site: S21", "Tires worn", "<b>Physicals</b>", "Employee Code : EMP1 - Site: S20", "Physical due" })
            {
                Assert.Contains(Part, ShopB);
            }
            // After a successful run every history row has a SentDate, so the direct second run
            // below finds nothing to send.
            Assert.Equal(0, h.Sql(Db, "SELECT COUNT(*) FROM EmailHistory WHERE SentDate IS NULL"));

            Hosts.SendEmailReminders(erp);
            Assert.Contains("E-mail Processing For Database TruckTracker Completed....There were no email reminders to (re)send.", Hosts.EventLogMessages());
            Assert.Empty(h.TakeMails());
        }

        [Theory]
        [InlineData("127.0.0.1", true, "a@example.com", "FailedSMTPConnection", "E-mail Processing For Database TruckTracker Completed with errors.")]
        [InlineData("", false, "a@example.com", "BadSMTPConnInfo", "E-mail Processing For Database TruckTracker Completed with errors.")]
        [InlineData("127.0.0.1", false, "nobody", "FailedRecipient", "The recipient(s) specified aren't valid.")]
        public void FailedSendsAreLogged(string SMTPServer, bool SmtpDown, string Recipients, string Response, string Logged)
        {
            string Db = h.NewDatabase("", SMTPServer, Recipients);
            // Each case breaks one thing: SMTP settings pointing at a port nothing listens on, an
            // empty server, or a recipient that isn't an address, giving FailedSMTPConnection,
            // BadSMTPConnInfo and FailedRecipient.
            if (SmtpDown) h.Sql(Db, "UPDATE EmailSettings SET SMTPPort = " + Hosts.FreePort());
            Hosts.SendEmailReminders(new EmailReminderProcess(h.Conn(Db), false));
            Assert.Contains(Hosts.EventLogMessages(), m => m.StartsWith(Logged));

            h.Sql(Db, "DELETE FROM EmailErrorLog");
            // The direct call repeats the failure with configuration 1, site 10 and history ID 1
            // after the error log is emptied, so exactly one new error row and an unsent row 1 can
            // be checked.
            Assert.Equal(Response, new ProcessEmail(h.Conn(Db)).SendEmail(1, 10, new StringBuilder("1"), Recipients, "Subject", new StringBuilder("Body")).ToString());
            Assert.Equal(1, h.Sql(Db, "SELECT COUNT(*) FROM EmailErrorLog WHERE ID_EmailConfig = 1 AND ID_Sites = 10"));
            Assert.Equal(1, h.Sql(Db, "SELECT COUNT(*) FROM EmailHistory WHERE ID_EmailHistory = 1 AND SentDate IS NULL"));
        }

        [Fact]
        public void WebModeSendsEveryDatabaseThatMasterListsAtSeven()
        {
            string Web1 = h.NewDatabase("", "127.0.0.1", "a@example.com"), Web2 = h.NewDatabase("", "127.0.0.1", "a@example.com");
            h.Sql("Master", "DELETE FROM Databases; INSERT INTO Databases VALUES ('" + Web1 + "'), ('" + Web2 + "');");
            // In web mode the connection's own database only leads to the Master list; the send
            // time is 07:00 alone, whatever Times holds.
            EmailReminderProcess erp = new EmailReminderProcess(h.Conn("TruckTracker"), true);
            Assert.Equal(new[] { new DateTime(1, 1, 1, 7, 0, 0) }, Hosts.SendTimes(erp));

            Hosts.SendEmailReminders(erp);
            // Two databases with two configurations each give four messages, and each database's
            // log line names it.
            Assert.Equal(4, h.TakeMails().Count);
            foreach (string Db in new[] { Web1, Web2 })
            {
                Assert.Contains("E-mail Processing For Database " + Db + " Completed successfully.", Hosts.EventLogMessages());
                Assert.Equal(0, h.Sql(Db, "SELECT COUNT(*) FROM EmailHistory WHERE SentDate IS NULL"));
            }
        }

        [Fact]
        public void ErrorLogWritesToTheApplicationLogByMode()
        {
            ErrorLog Log = new ErrorLog(h.Conn("TruckTracker"));
            Log.WriteError(ErrLogMode.All, "Warning written", System.Diagnostics.EventLogEntryType.Warning);
            Log.WriteError(ErrLogMode.AppEventLog, "Information written");
            Log.WriteError(ErrLogMode.Debug, "Not written");
            // All and AppEventLog reach the Application log while Debug does not, and WriteError
            // without a type writes Information.
            Assert.Equal(new[] { "Warning written", "Information written" }, Hosts.EventLogMessages());
            Assert.Equal(new[] { System.Diagnostics.EventLogEntryType.Warning, System.Diagnostics.EventLogEntryType.Information },
                new System.Diagnostics.EventLog("Application").Entries.Cast<System.Diagnostics.EventLogEntry>().Select(e => e.EntryType).ToArray());
        }

        [Fact]
        public void ServiceStartsUnderMonoServiceAndStopsWhenKilled()
        {
            string Dir = Path.Combine(h.Folder, "service");
            Directory.CreateDirectory(Dir);
            foreach (string File in new[] { "TT_Service.exe", "ClockTimer_Namespace.dll", "Microsoft.Practices.EnterpriseLibrary.Data.dll" })
            {
                System.IO.File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, File), Path.Combine(Dir, File));
            }
            string Db = h.NewDatabase("07:00", "127.0.0.1", "a@example.com");
            // The App.config text is copied with its server port and database swapped for this
            // test's, so the service reads the test database.
            System.IO.File.WriteAllText(Path.Combine(Dir, "TT_Service.exe.config"), System.IO.File.ReadAllText(Path.Combine(Hosts.Root, "src", "TT_Service", "App.config"))
                .Replace("127.0.0.1,1433", "127.0.0.1," + h.SqlPort).Replace("DATABASE=TruckTracker;", "DATABASE=" + Db + ";"));

            System.Diagnostics.Process Service = Hosts.Start("mono-service", "--debug -l:\"" + Path.Combine(Dir, "lock") + "\" \"" + Path.Combine(Dir, "TT_Service.exe") + "\"");
            // The test database's 24-hour interval logs as 1440 minutes, which shows OnStart ran.
            Assert.True(Hosts.WaitFor(() => Hosts.EventLogMessages().Contains("Email Interval: \"1440\""), 60));
            // kill sends SIGTERM by default; the service process must then exit within 30 seconds.
            Hosts.Start("kill", Service.Id.ToString()).WaitForExit();
            Assert.True(Service.WaitForExit(30000));
        }
    }
}
