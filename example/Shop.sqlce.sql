create table Customer
(
	Id int identity(1,1) primary key,
	Code nvarchar(20) not null,
	Name nvarchar(100) not null,
	Secret nvarchar(50) null,
	City nvarchar(50) null,
	Notes ntext null,
	Photo image null,
	Profile ntext null
);
create table CustomerArchive
(
	Id int not null,
	Code nvarchar(20) null,
	Name nvarchar(100) null,
	Secret nvarchar(50) null,
	City nvarchar(50) null,
	Notes ntext null,
	Photo image null,
	Profile ntext null,
	Action nvarchar(1) not null,
	UserName nvarchar(50) null,
	Time datetime not null
);
create table Orders
(
	Id uniqueidentifier primary key,
	CustomerId int not null references Customer(Id),
	Number nvarchar(20) not null,
	Total money not null,
	Date datetime not null
);
create table CustomerCodes
(
	Code nvarchar(20) not null,
	Name nvarchar(100) not null
);
