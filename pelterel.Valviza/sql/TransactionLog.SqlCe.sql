-- The table that sync tracking (DataTracker) writes its log to, for SQL Server Compact.
create table TransactionLog
(
	Id uniqueidentifier not null primary key,
	Info ntext null,
	Time datetime not null
);
