-- The table that sync tracking (DataTracker) writes its log to, for SQL Server.
create table TransactionLog
(
	Id uniqueidentifier not null primary key,
	Info nvarchar(max) null,
	Time datetime not null
);
