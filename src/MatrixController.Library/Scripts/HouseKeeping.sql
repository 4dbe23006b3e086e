-- Housekeeping of the configuration database: deleted audit rows, logged-out users, ended processes and logs older than 30 days
DELETE FROM dbo.sysaudit WHERE sysaudit_isdeleted = true;
DELETE FROM dbo.activeuser WHERE activeuser_isdeleted = true;
DELETE FROM dbo.appprocess WHERE appprocess_isdeleted = true;
DELETE FROM dbo.syslogger WHERE syslogger_crdate < localtimestamp - interval '30 days';
