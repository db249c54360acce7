-- The example's tables for SQL Server, with its view, procedures and table function in the form of the
-- SQL Server stand-in (stubs/SqlServer): rows of routines (name, params, body) with SQLite bodies.
create table Customer
(
	Id int identity(1,1) primary key,
	Code nvarchar(20) not null,
	Name nvarchar(100) not null,
	Secret nvarchar(50) null,
	City nvarchar(50) null,
	Notes nvarchar(max) null,
	Photo image null,
	Profile xml null
)
create table CustomerArchive
(
	Id int not null,
	Code nvarchar(20) null,
	Name nvarchar(100) null,
	Secret nvarchar(50) null,
	City nvarchar(50) null,
	Notes nvarchar(max) null,
	Photo image null,
	Profile xml null,
	Action nvarchar(1) not null,
	UserName nvarchar(50) null,
	Time datetime not null
)
create table Orders
(
	Id uniqueidentifier primary key,
	CustomerId int not null references Customer(Id),
	Number nvarchar(20) not null,
	Total money not null,
	Date datetime not null
)
create table CustomerCodes
(
	Code nvarchar(20) not null,
	Name nvarchar(100) not null
)
create table Product
(
	Id int identity(1,1) primary key,
	Name nvarchar(100) not null,
	Price money not null
)
create table ProductArchive
(
	Id int not null,
	Name nvarchar(100) null,
	Price money null,
	Action nvarchar(1) not null,
	UserName nvarchar(50) null,
	Time datetime not null
)
create table Supplier
(
	Id int identity(1,1) primary key,
	Name nvarchar(100) not null
)
go
create view ActiveCustomers as select * from Customer where City is not null
go
create table routines
(
	name nvarchar(128) primary key,
	params nvarchar(max) null,
	body nvarchar(max) not null
)
insert into routines values ('OrdersSince', '@customerId, @since', 'select * from Orders where CustomerId = @customerId and Date >= @since')
insert into routines values ('BigOrders', '@min', 'select * from Orders where Total >= @min order by Number')
insert into routines values ('SaveProduct', '@mode, @Id, @Name, @Price', 'insert into Product (Name, Price) select @Name, @Price where @mode = ''I''; update Product set Name = @Name, Price = @Price where @mode = ''U'' and Id = @Id; delete from Product where @mode = ''D'' and Id = @Id; select case @mode when ''I'' then last_insert_rowid() else @Id end as Id')
insert into routines values ('ArchiveProduct', '@Id, @Name, @Price, @Action, @UserName, @Time', 'insert into ProductArchive values (@Id, @Name, @Price, @Action, @UserName, @Time)')
insert into routines values ('InsertSupplier', '@Id, @Name', 'insert into Supplier (Name) values (@Name); select last_insert_rowid() as Id')
insert into routines values ('UpdateSupplier', '@Id, @Name', 'update Supplier set Name = @Name where Id = @Id')
insert into routines values ('DeleteSupplier', '@Id, @Name', 'delete from Supplier where Id = @Id')
insert into routines values ('CustomerCount', '@city, @count', 'select count(*) as count, (select count(*) from Customer) as [return] from Customer where City = @city')
insert into routines values ('CustomerOrderCount', '@id, @count', 'select count(*) as count, cast(sum(Total) as integer) as [return] from Orders where CustomerId = @id group by CustomerId')
