-- Schema of every database of the SQL Server stand-in (sqlserver.py): the tables and stored procedures
-- that Truck Tracker Service uses. A procedure's Body is SQLite SQL whose parameters are written @Name.
CREATE TABLE EmailSettings (Times TEXT, EmailSendInterval TEXT, SMTPServer TEXT, SMTPPort INTEGER, FromAddress TEXT);
CREATE TABLE EmailConfig (ID_EmailConfig INTEGER PRIMARY KEY, ConfigName TEXT, Recipients TEXT);
CREATE TABLE EmailHistory (ID_EmailHistory INTEGER PRIMARY KEY, ID_EmailConfig INTEGER, ID_Sites INTEGER,
    SiteCode TEXT, DefCode INTEGER, EntityCode TEXT, EmailMSG TEXT, SentDate TEXT);
CREATE TABLE EmailErrorLog (ID_EmailConfig INTEGER, ID_Sites INTEGER, ErrorMsg TEXT, LogDate TEXT);
CREATE TABLE Databases (DBName TEXT);
CREATE TABLE StoredProcedures (Name TEXT PRIMARY KEY, Body TEXT);

-- a new database: e-mail reminders disabled, no SMTP server
INSERT INTO EmailSettings VALUES ('', '15 minutes', '', 25, '');

INSERT INTO StoredProcedures VALUES ('Email_GetSendTime',
    'SELECT Times, EmailSendInterval FROM EmailSettings LIMIT 1;');
INSERT INTO StoredProcedures VALUES ('Email_GetListOfAlerts',
    'SELECT h.ID_EmailConfig, h.ID_Sites, h.DefCode, h.ID_EmailHistory, h.EntityCode, h.SiteCode, h.EmailMSG, c.ConfigName
     FROM EmailHistory h JOIN EmailConfig c ON c.ID_EmailConfig = h.ID_EmailConfig
     WHERE h.SentDate IS NULL
     ORDER BY h.ID_EmailConfig, h.DefCode, h.EntityCode, h.ID_EmailHistory;');
INSERT INTO StoredProcedures VALUES ('Email_GetEmailRecipientList',
    'SELECT Recipients FROM EmailConfig WHERE ID_EmailConfig = @ID_EmailConfig;');
INSERT INTO StoredProcedures VALUES ('Email_GetDBNameOutput',
    'SELECT DBName FROM Databases;');
INSERT INTO StoredProcedures VALUES ('Email_GetSMTPSettings',
    'SELECT SMTPServer, SMTPPort, FromAddress FROM EmailSettings LIMIT 1;');
INSERT INTO StoredProcedures VALUES ('Email_UpdateHistory',
    'UPDATE EmailHistory SET SentDate = CURRENT_TIMESTAMP
     WHERE '','' || @HistoryIDs || '','' LIKE ''%,'' || ID_EmailHistory || '',%'';');
INSERT INTO StoredProcedures VALUES ('Email_AddErrorLog',
    'INSERT INTO EmailErrorLog (ID_EmailConfig, ID_Sites, ErrorMsg, LogDate)
     VALUES (@ID_EmailConfig, @ID_Sites, @ErrorMsg, CURRENT_TIMESTAMP);');
