using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using pelterel.Valviza;
using Shop;
using SqlServerStandIn;
using Xunit;

namespace Valviza.Tests
{
    /// <summary>
    /// The runtime library (pelterel.Valviza) through the generated Shop model over SqlProvider, Mono's SqlClient and
    /// the SQL Server stand-in, on a new database with the tables and routines of Shop.sqlserver.sql and the
    /// library's TransactionLog.SqlServer.sql.
    /// </summary>
    public class SqlServerTests : IDisposable
    {
        /// <summary>
        /// Every server made by NewDatabase is collected here so that Dispose can release all of
        /// them, not only _server.
        /// </summary>
        private readonly List<Server> _servers = new List<Server>();
        private readonly Server _server;
        private readonly ShopModel _model;

        public SqlServerTests()
        {
            _server = this.NewDatabase();
            _model = new ShopModel(new SqlProvider(_server.ConnectionString));
            // Archive rows written on save carry this name in UserName, as
            // SavesAreArchivedToATableAndToAProcedure checks.
            _model.Parameters.User = "tester";
        }

        public void Dispose()
        {
            foreach (Server server in _servers)
                server.Dispose();
        }

        private Server NewDatabase()
        {
            // A new GUID file name in the temp folder means no test sees rows left by another.
            Server server = new Server(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db"));
            _servers.Add(server);
            // The log script runs as one batch, while the Shop script is split at lines holding
            // only a lowercase "go"; Multiline makes ^ and $ match at each line, and go is a batch
            // separator rather than T-SQL.
            Query(server, File.ReadAllText(ShopDatabase.File("TransactionLog.SqlServer.sql")));
            foreach (string batch in Regex.Split(File.ReadAllText(ShopDatabase.File("Shop.sqlserver.sql")), @"^go\s*$", RegexOptions.Multiline))
                Query(server, batch);
            return server;
        }

        /// <summary>Runs T-SQL on a server, with the values as parameters @p0, @p1, … (or as given), and gives the rows of its last result set.</summary>
        private static List<object[]> Query(Server server, string text, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlConnection connection = new SqlConnection(server.ConnectionString))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(text, connection);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.Add(values[i] as SqlParameter ?? new SqlParameter("@p" + i, values[i] ?? DBNull.Value));
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        // Clearing at each result set keeps only the last set's rows; for a batch
                        // of two selects, the first select's rows are discarded.
                        rows.Clear();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                    while (reader.NextResult());
                }
            }
            return rows;
        }

        private void Seed()
        {
            // Gamma has no city, so conditions on City leave it out.
            foreach (object[] customer in new[] { new object[] { "A1", "Alpha", "Oslo" }, new object[] { "B2", "Beta", "Bergen" }, new object[] { "C3", "Gamma", null } })
                Query(_server, "insert into Customer (Code, Name, City) values (@p0, @p1, @p2)", customer);
            // The column list is omitted, so values go in table order: a new Guid, then customer
            // id, number, total and date; ids 1 and 2 are A1 and B2, the first two customers
            // inserted.
            foreach (object[] order in new[] { new object[] { 1, "A1-1", 50m, new DateTime(2024, 1, 10) }, new object[] { 1, "A1-2", 150m, new DateTime(2024, 3, 10) }, new object[] { 2, "B2-1", 250m, new DateTime(2024, 3, 20) } })
                Query(_server, "insert into Orders values (@p0, @p1, @p2, @p3, @p4)", new object[] { Guid.NewGuid() }.Concat(order).ToArray());
        }

        [Fact]
        public void TableViewFunctionAndProcedureSourcesLoadWithTheirConditions()
        {
            this.Seed();

            // City filtering leaves Alpha and Beta; Name desc orders them Beta, Alpha; the leading
            // 1 keeps one row, Beta.
            Assert.Equal(new[] { "Beta" }, _model.Customer.Select(new Condition(1, "City is not null", "Name desc")).Select(it => it.Name));
            Assert.Equal(new[] { "A1", "C3" }, _model.Customer.Select(new Condition("Code = @c or Code = @c2", "Code", new NValue("@c", "A1"), new NValue("@c2", "C3"))).Select(it => it.Code));
            // "Active" names another source of Customer rows, which still takes a condition of its
            // own.
            Assert.Equal(new[] { "Alpha" }, _model.Customer.Select("Active", new Condition("City = @city", new NValue("@city", "Oslo"))).Select(it => it.Name));
            List<NValue> since = new List<NValue> { new NValue("@customerId", 1, DbType.Int32), new NValue("@since", new DateTime(2024, 2, 1), DbType.DateTime) };
            // The "Since" source takes customer 1 and February 1, giving A1-2 (March, 150); the
            // Total > 100 condition then keeps it.
            Assert.Equal(new[] { "A1-2" }, _model.Order.Select("Since", since, new Condition("Total > @total", new NValue("@total", 100m, DbType.Decimal))).Select(it => it.Number));
            // Of totals 50, 150 and 250, only the last two pass the threshold of 100.
            Assert.Equal(new[] { "A1-2", "B2-1" }, _model.Order.Big(100m).Select(it => it.Number));
        }

        [Fact]
        public void ImmediateLinkIsLoadedWithTheListInOneBatch()
        {
            this.Seed();

            List<Order> orders = ShopDatabase.Recorded(() => _model.Order.Select(new Condition(3, "Total > @total", "Number", new NValue("@total", 10m, DbType.Decimal))));

            Assert.Equal(new[] { "A1-1 Alpha", "A1-2 Alpha", "B2-1 Beta" }, orders.Select(it => it.Number + " " + it.Customer.Name));
            // Both A1 orders share one Customer instance, so the link was loaded once per distinct
            // customer.
            Assert.Same(orders[0].Customer, orders[1].Customer);
            // The last recorded command to this server's port that reads Customer is the batch
            // that loaded the links; rerunning it gives 2 rows, Alpha and Beta. The parameters are
            // cloned because a SqlParameter can belong to only one parameter collection.
            DbDebugInfo batch = DbDebugInfo.Info.Last(it => it.ConnectionString.Contains("," + _server.Port + ";") && it.CommandText.Contains("from Customer"));
            Assert.Equal(2, Query(_server, batch.CommandText, batch.Parameters.Select(it => ((ICloneable)it).Clone()).ToArray()).Count);
        }

        [Fact]
        public void LinkParametersComeFromAFieldAndAModelParameter()
        {
            this.Seed();
            // This model parameter joins the customer's own field as input to the RecentOrders
            // link.
            _model.Parameters.Since = new DateTime(2024, 2, 1);

            Customer alpha = _model.Customer.SelectOne(new Condition("Code = @code", new NValue("@code", "A1")));

            // Of A1's orders, only A1-2 (March 10) is after February 1.
            Assert.Equal(new[] { "A1-2" }, alpha.RecentOrders.ToList().Select(it => it.Number));
        }

        [Fact]
        public void ItemsAreComparedWithTheLinksLoadedOnEitherSide()
        {
            this.Seed();
            _model.Parameters.Since = new DateTime(2024, 2, 1);
            Condition alphaCode = new Condition("Code = @code", new NValue("@code", "A1"));
            Customer recent = _model.Customer.SelectOne(alphaCode);
            // One copy has RecentOrders loaded and the other Orders with a changed total, so
            // equality must compare the links each side loaded.
            Assert.Single(recent.RecentOrders.ToList());
            Customer changed = _model.Customer.SelectOne(alphaCode);
            changed.Orders[0].Total = 1m;
            Assert.False(changed.Equals(recent));

            // A new order has a null Customer link; its clone must still equal it.
            Order orphan = _model.Order.New();
            object copy = ((ICloneable)orphan).Clone();
            Assert.Null(orphan.Customer);
            Assert.True(orphan.Equals(copy));
        }

        [Fact]
        public void UpdateKeepsAManualFieldThatWasNotLoaded()
        {
            this.Seed();
            // Notes is written outside the model, and the final query shows the model's update
            // leaves this value as it was.
            Query(_server, "update Customer set Notes = @p0 where Code = @p1", "keep", "A1");

            Customer alpha = _model.Customer.SelectOne(new Condition("Code = @code", new NValue("@code", "A1")));
            alpha.Name = "Alpha Ltd";
            alpha.Save();

            // Joining the row's two values with a space gives "Alpha Ltd keep".
            Assert.Equal("Alpha Ltd keep", string.Join(" ", Query(_server, "select Name, Notes from Customer where Code = @p0", "A1")[0]));
        }

        [Fact]
        public void ParentWithChildrenIsInsertedUpdatedAndDeletedInOneSave()
        {
            Customer customer = _model.Customer.New();
            customer.Code = "D4";
            customer.Name = "Delta";
            Order order = customer.Orders.Add();
            order.Number = "D4-1";
            order.Total = 10m;
            order.Date = new DateTime(2024, 5, 1);
            // One Save inserts the customer and then its order, which takes the customer's new Id
            // as CustomerId.
            customer.Save();

            Assert.NotEqual(0, customer.Id);
            Assert.Equal(customer.Id, order.CustomerId);
            Assert.Equal(customer.Id, Query(_server, "select CustomerId from Orders where Number = @p0", "D4-1").Single()[0]);

            // Cyrillic, Estonian, Japanese and Polish text checks that Unicode values survive the
            // update.
            customer.Name = "Москва Pärnu 東京";
            customer.City = "Łódź";
            order.Total = 12.5m;
            customer.Save();
            Assert.Equal(new object[] { "Москва Pärnu 東京", "Łódź", 12.5m }, Query(_server, "select Name, City, Total from Customer join Orders on CustomerId = Customer.Id").Single());

            // Delete(true) removes the customer with its orders; the union all query checks both
            // tables at once.
            customer.Delete(true);
            Assert.Empty(Query(_server, "select Id from Customer union all select CustomerId from Orders"));
        }

        [Fact]
        public void ChildrenOfANewParentAreSavedOverSeveralBatches()
        {
            this.Seed();
            // After a new customer's insert and archive row, 678 orders fill a batch (2050
            // parameters): the last of 700 orders go into a second batch, and so does, alone, the
            // update of an order moved to a customer with 678 new orders.
            List<Customer> customers = new List<Customer>();
            foreach (int count in new[] { 700, 678 })
            {
                Customer customer = _model.Customer.New();
                customer.Code = "M" + count;
                customer.Name = "Many";
                for (int i = 0; i < count; i++)
                {
                    Order order = customer.Orders.Add();
                    order.Number = "M-" + i;
                    order.Total = i;
                    order.Date = new DateTime(2024, 6, 1);
                }
                customers.Add(customer);
            }
            // Only the first customer is saved here; the second is saved only through the moved
            // order.
            customers[0].Save();
            Order moved = _model.Order.SelectOne(new Condition("Number = @number", new NValue("@number", "B2-1")));
            moved.Customer = customers[1];
            // The count of 679 shows this save also inserts the unsaved new customer and its 678
            // orders, besides updating B2-1.
            moved.Save();

            Assert.Equal(new[] { 700, 679 }, customers.Select(it => (int)Query(_server, "select count(*) from Orders where CustomerId = @p0", it.Id).Single()[0]));
        }

        [Fact]
        public void FailedCommandsReachTheCaller()
        {
            // A customer with no name is expected to be rejected by the server on insert.
            Customer nameless = _model.Customer.New();
            nameless.Code = "F1";
            nameless.Name = null;

            Assert.Throws<SqlException>(() => nameless.Save());
            // Cty is not a Customer column, so the server rejects the select, and the error must
            // reach the caller unwrapped.
            Assert.Throws<SqlException>(() => _model.Customer.Select(new Condition("Cty = @town", new NValue("@town", "Oslo"))));
        }

        [Fact]
        public void ItemsAreSavedThroughOneProcedureAndThroughInsertUpdateDeleteProcedures()
        {
            // Products are saved through a single procedure, suppliers below through separate
            // insert, update and delete procedures; both must give back a new Id and then update
            // and delete that row.
            Product product = _model.Product.New();
            product.Name = "Pen";
            product.Price = 2m;
            product.Save();
            Assert.NotEqual(0, product.Id);
            product.Price = 3m;
            product.Save();
            Assert.Equal(new object[] { product.Id, "Pen", 3m }, Query(_server, "select Id, Name, Price from Product").Single());
            product.Delete(true);
            Assert.Empty(Query(_server, "select Id from Product"));

            Supplier supplier = _model.Supplier.New();
            supplier.Name = "Acme";
            supplier.Save();
            Assert.NotEqual(0, supplier.Id);
            supplier.Name = "Acme Inc";
            supplier.Save();
            Assert.Equal(new object[] { supplier.Id, "Acme Inc" }, Query(_server, "select Id, Name from Supplier").Single());
            supplier.Delete(true);
            Assert.Empty(Query(_server, "select Id from Supplier"));
        }

        [Fact]
        public void SavesAreArchivedToATableAndToAProcedure()
        {
            Customer customer = _model.Customer.New();
            customer.Code = "E5";
            customer.Name = "Epsilon";
            customer.Save();
            customer.Name = "Epsilon Ltd";
            customer.Save();
            Product product = _model.Product.New();
            product.Name = "Ink";
            product.Price = 4m;
            product.Save();

            // Id 1 is the first customer of a new database; ordering by Time then Action puts the
            // insert before the update.
            Assert.Equal(new[] { "I 1 Epsilon tester", "U 1 Epsilon Ltd tester" }, Query(_server, "select Action, Id, Name, UserName from CustomerArchive order by Time, Action").Select(it => string.Join(" ", it)));
            Assert.Equal(new object[] { product.Id, "Ink", 4m, "I", "tester" }, Query(_server, "select Id, Name, Price, Action, UserName from ProductArchive").Single());
        }

        [Fact]
        public void ModelAndItemLogicalProceduresGiveOutputParametersAndReturnValues()
        {
            this.Seed();

            int? count = null;
            // With the seeded rows the procedure returns 3 and sets the output to 1, the one
            // customer in Oslo.
            Assert.Equal(3, _model.CountCustomers("Oslo", ref count));
            Assert.Equal(1, count);

            Customer alpha = _model.Customer.SelectOne(new Condition("Code = @code", new NValue("@code", "A1")));
            // A1's totals 50 and 150 give the return value 200, and its two orders set count to 2.
            Assert.Equal(200, alpha.CountOrders(alpha.Id, ref count));
            Assert.Equal(2, count);
            Customer gamma = _model.Customer.SelectOne(new Condition("Code = @code", new NValue("@code", "C3")));
            count = null;
            // Gamma has no orders, so it returns 0 and count stays null.
            Assert.Equal(0, gamma.CountOrders(gamma.Id, ref count));
            Assert.Null(count);

            // With one pooled connection and a two-second timeout, the second call succeeds only
            // if the first returned its connection to the pool.
            ShopModel onePooled = new ShopModel(new SqlProvider(_server.ConnectionString + ";Max Pool Size=1;Connect Timeout=2"));
            Assert.Equal(3, onePooled.CountCustomers("Oslo", ref count));
            Assert.Equal(3, onePooled.CountCustomers("Oslo", ref count));
        }

        [Fact]
        public void TrackedSavesAreReplayedIntoASecondDatabase()
        {
            // The second argument turns on tracking, so saves through this model are written to
            // TransactionLog.
            ShopModel tracked = new ShopModel(new SqlProvider(_server.ConnectionString), true);
            Supplier supplier = tracked.Supplier.New();
            supplier.Name = "Tracked";
            supplier.Save();
            Server second = this.NewDatabase();
            ShopModel destination = new ShopModel(new SqlProvider(second.ConnectionString));

            // Sync replays the logged saves into the destination; the empty callback takes no
            // action on each source and target pair.
            tracked.Sync(destination, (source, target) => { });

            Assert.Equal(new[] { "Tracked" }, destination.Supplier.Select().Select(it => it.Name));
            // After replay the source log is empty, so a later sync would not repeat these saves.
            Assert.Empty(Query(_server, "select Id from TransactionLog"));
        }
    }
}
