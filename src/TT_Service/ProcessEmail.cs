/*
 * Sends one reminder e-mail and records its outcome in the database. SendEmail reads the SMTP
 * server, port and sender from the Email_GetSMTPSettings procedure and checks them. It then builds
 * an HTML message for the listed recipients, sends it, and turns each kind of failure into a
 * SendEmailResponse with its exception text. Last, it either marks the given history rows sent
 * through Email_UpdateHistory or writes an Email_AddErrorLog row for the configuration and site.
 * Each call opens its own SqlDatabase from the connection string kept at construction.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Net.Mail;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace TT_Service
{
    /// <summary>
    /// Sends one HTML e-mail through the SMTP server that the database names, then marks its
    /// reminders sent, or writes the failure to the Truck Tracker e-mail error log.
    /// </summary>
    class ProcessEmail
    {
        private string strConn;

        public ProcessEmail(string DBConnString)
        {
            strConn = DBConnString;
        }

        /// <summary>
        /// An exception from either database step returns FailedDBConnection; in the second step
        /// that replaces the send result, even Success, after the mail may already have gone out.
        /// </summary>
        public SendEmailResponse SendEmail(int ID_EmailConfig, int ID_Sites, StringBuilder HistoryIDs, string Recipients, string Subject, StringBuilder MsgBody)
        {
            string strServer, strPort, strFrom;
            SqlDatabase db;
            try
            {
                db = new SqlDatabase(strConn);
                DbCommand cmd = db.GetStoredProcCommand("Email_GetSMTPSettings");
                using (IDataReader dr = db.ExecuteReader(cmd))
                {
                    // Only the first row is read; if the procedure returns none, the column lookup
                    // below throws and the catch returns FailedDBConnection.
                    dr.Read();
                    // Only the server is trimmed, so a server of blanks becomes empty and fails
                    // the check below; a NULL column also gives an empty string.
                    strServer = dr["SMTPServer"].ToString().Trim();
                    strPort = dr["SMTPPort"].ToString();
                    strFrom = dr["FromAddress"].ToString();
                }
            }
            catch (Exception)
            {
                return SendEmailResponse.FailedDBConnection;
            }

            SendEmailResponse Response = SendEmailResponse.Success;
            string strError = string.Empty;
            int Port;
            MailAddress From = null;
            try
            {
                // An empty or malformed sender throws here; the empty catch leaves From null,
                // which the check below reports as bad settings.
                From = new MailAddress(strFrom);
            }
            catch (Exception)
            {
            }

            // TryParse runs before Port <= 0 is read, so Port is set by then; a port of "0" or
            // "abc" gives BadSMTPConnInfo, and nothing is sent.
            if (strServer == string.Empty || !int.TryParse(strPort, out Port) || Port <= 0 || From == null)
            {
                Response = SendEmailResponse.BadSMTPConnInfo;
                strError = "Bad SMTP settings: [SMTPServer: " + strServer + "] [SMTPPort: " + strPort + "] [FromAddress: " + strFrom + "]";
            }
            else
            {
                try
                {
                    using (MailMessage Msg = new MailMessage())
                    using (SmtpClient Smtp = new SmtpClient(strServer, Port))
                    {
                        Msg.From = From;
                        foreach (string strRecipient in Recipients.Split(new char[] { ';', ',' }))
                        {
                            if (strRecipient.Trim() != string.Empty)
                            {
                                Msg.To.Add(strRecipient.Trim());
                            }
                        }
                        Msg.Subject = Subject;
                        Msg.Body = MsgBody.ToString();
                        Msg.IsBodyHtml = true;
                        Smtp.Send(Msg);
                    }
                }
                catch (SmtpFailedRecipientsException e)
                {
                    // This catch has to come before the two below, because
                    // SmtpFailedRecipientsException derives from SmtpFailedRecipientException,
                    // which derives from SmtpException.
                    Response = SendEmailResponse.FailedRecipients;
                    strError = e.ToString();
                }
                catch (SmtpFailedRecipientException e)
                {
                    Response = SendEmailResponse.FailedRecipient;
                    strError = e.ToString();
                }
                catch (SmtpException e)
                {
                    Response = SendEmailResponse.FailedSMTPConnection;
                    strError = e.ToString();
                }
                catch (FormatException e)
                {
                    // a recipient that isn't an e-mail address
                    Response = SendEmailResponse.FailedRecipient;
                    strError = e.ToString();
                }
            }

            try
            {
                DbCommand cmd;
                // Only a successful send marks history rows; on any failure they stay unsent, and
                // one error row records the configuration, the site and the exception text.
                if (Response == SendEmailResponse.Success)
                {
                    cmd = db.GetStoredProcCommand("Email_UpdateHistory");
                    // All the IDs go to the procedure as one string, in whatever form the caller
                    // built them.
                    db.AddInParameter(cmd, "@HistoryIDs", DbType.String, HistoryIDs.ToString());
                }
                else
                {
                    cmd = db.GetStoredProcCommand("Email_AddErrorLog");
                    db.AddInParameter(cmd, "@ID_EmailConfig", DbType.Int32, ID_EmailConfig);
                    db.AddInParameter(cmd, "@ID_Sites", DbType.Int32, ID_Sites);
                    db.AddInParameter(cmd, "@ErrorMsg", DbType.String, strError);
                }
                db.ExecuteNonQuery(cmd);
            }
            catch (Exception)
            {
                return SendEmailResponse.FailedDBConnection;
            }
            return Response;
        }
    }
}
