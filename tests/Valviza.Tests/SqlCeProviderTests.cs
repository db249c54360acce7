/*
 * These tests drive the runtime library through the compiled Shop model over SqlCeProvider. Each
 * test opens a new SQL CE database file through ShopDatabase.OpenSqlCe, so tests share no rows or
 * identity values. AddCustomer creates most of the data by saving a customer together with its
 * orders in one call. Results are checked through the model API and, where the model cannot show
 * them, by running raw SQL with ShopDatabase.Query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Drawing;
using System.Linq;
using System.Reflection;
using pelterel;
using pelterel.Valviza;
using Shop;
using Xunit;

namespace Valviza.Tests
{
    /// <summary>
    /// The runtime library (pelterel.Valviza) through the generated Shop model over SqlCeProvider and the SQL CE stand-in.
    /// </summary>
    public class SqlCeProviderTests
    {
        /// <summary>
        /// Name is derived from code ("A1" gives "Name A1") and each order number from code and
        /// total ("A1-33"). A single customer.Save stores the orders as well.
        /// </summary>
        private static Customer AddCustomer(ShopModel model, string code, string city = null, params decimal[] totals)
        {
            Customer customer = model.Customer.New();
            customer.Code = code;
            customer.Name = "Name " + code;
            customer.City = city;
            foreach (decimal total in totals)
            {
                Order order = customer.Orders.Add();
                order.Number = code + "-" + total;
                order.Total = total;
                order.Date = new DateTime(2026, 1, 1);
            }
            customer.Save();
            return customer;
        }

        /// <summary>
        /// A parameterized condition on Code, used wherever one customer is read back.
        /// </summary>
        private static Condition ByCode(string code)
        {
            return new Condition("Code = @code", new NValue("@code", code));
        }

        [Fact]
        public void ItemIsInsertedReadBackUpdatedAndDeleted()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            Customer customer = AddCustomer(model, "A1", null, 33m);
            // Id is filled in from the database identity once the insert is done.
            Assert.NotEqual(0, customer.Id);

            Customer read = model.Customer.SelectByKey(new List<NValue> { new NValue("Id", customer.Id) });
            Assert.Equal("Name A1", read.Name);
            read.Name = "Alpha Ltd";
            // The order is changed through the parent's list; saving the parent must update it
            // too, as the Total check below shows.
            read.Orders[0].Total = 34m;
            read.Save();
            Assert.Equal("Alpha Ltd", model.Customer.SelectOne(ByCode("A1")).Name);
            Assert.Equal(new[] { 34m }, model.Order.Select().Select(it => it.Total));

            // Delete(true) removes the customer; the cascade over Orders is checked in its own
            // test.
            read.Delete(true);
            Assert.Empty(model.Customer.Select());
        }

        [Fact]
        public void ModelParametersAndOperationEvents()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            List<string> events = new List<string>();
            // Each handler logs the operation and the item type, so one Select must add exactly
            // one start and one finish entry.
            model.DbOperationStarted += (s, e) => events.Add("start " + e.Operation + " " + e.ItemType.Name);
            model.DbOperationFinished += (s, e) => events.Add("finish " + e.Operation + " " + e.ItemType.Name);
            model.Parameters.User = "tester";

            Assert.Equal("tester", model.Parameters.User);
            // A parameter that was never set reads as null.
            Assert.Null(model.Parameters.Since);
            model.Customer.Select();
            Assert.Equal(new[] { "start Load Customer", "finish Load Customer" }, events);
            // An unknown parameter name raises CoreException.
            Assert.Throws<CoreException>(() => model.SetParameterValue("Nope", 1));
        }

        [Fact]
        public void ListIsLoadedWithWhereOrderAndTop()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            foreach (string code in new[] { "C3", "C1", "C4", "C2" })
                AddCustomer(model, code, "Paris");
            AddCustomer(model, "C5", "Oslo");

            // Top 2 of the Paris customers ordered by Code descending: C4 and C3. C5 is left out
            // by the City filter.
            List<Customer> list = model.Customer.Select(new Condition(2, "City = @city", "Code desc", new NValue("@city", "Paris")));
            Assert.Equal(new[] { "C4", "C3" }, list.Select(it => it.Code));
            // CustomerName reads the same customers, and Name must come back for C5.
            Assert.Equal(new[] { "Name C5" }, model.CustomerName.Select(ByCode("C5")).Select(it => it.Name));
            // With no top count, both matches come back ordered by Code: C2, then C5.
            Assert.Equal(new[] { "C2", "C5" }, model.Customer.Select(new Condition("Code = @c or Code = @c2", "Code", new NValue("@c", "C2"), new NValue("@c2", "C5"))).Select(it => it.Code));
        }

        [Fact]
        public void PagesAreReadForwardAndBack()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            for (int i = 1; i <= 5; i++)
                AddCustomer(model, "P" + i);

            // Pages of 2 ordered by Code over P1 to P5. After the third read returns P5,
            // ReadPrevPage returns the page before it, P3 and P4.
            ItemPageReader<Customer> reader = model.Customer.OpenPageReader(2, string.Empty, null, new Condition(0, string.Empty, "Code"));
            Assert.Equal(new[] { "P1", "P2" }, reader.ReadNextPage().Select(it => it.Code));
            Assert.Equal(new[] { "P3", "P4" }, reader.ReadNextPage().Select(it => it.Code));
            Assert.Equal(new[] { "P5" }, reader.ReadNextPage().Select(it => it.Code));
            Assert.Equal(new[] { "P3", "P4" }, reader.ReadPrevPage().Select(it => it.Code));
            reader.Close();
        }

        [Fact]
        public void NewItemsGetIdentityAndGuidKeysAndChildrenTheParentKey()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            Customer first = AddCustomer(model, "K1");
            Customer second = AddCustomer(model, "K2", null, 5m, 7m);

            // In a new database, consecutive identity inserts differ by one.
            Assert.Equal(first.Id + 1, second.Id);
            // Order keys are GUIDs and must be filled in when the order is saved.
            Assert.All(second.Orders.ToList(), it => Assert.NotEqual(Guid.Empty, it.Id));
            // Each saved order's CustomerId must hold the parent's new Id, so selecting by it
            // finds exactly the parent's orders.
            List<Order> orders = model.Order.Select(new Condition(0, "CustomerId = @id", "Total", new NValue("@id", second.Id)));
            Assert.Equal(second.Orders.ToList().Select(it => it.Id).OrderBy(it => it), orders.Select(it => it.Id).OrderBy(it => it));
        }

        [Fact]
        public void DeleteCascadesOverTheOrdersLink()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            AddCustomer(model, "D1", null, 1m, 2m);
            AddCustomer(model, "D2", null, 3m);

            // Deleting D1 must also remove its orders with totals 1 and 2, while D2's order with
            // total 3 stays.
            model.Customer.SelectOne(ByCode("D1")).Delete(true);

            Assert.Equal(new[] { "D2" }, model.Customer.Select().Select(it => it.Code));
            Assert.Equal(new[] { 3m }, model.Order.Select().Select(it => it.Total));
        }

        [Fact]
        public void SavedItemsAreArchivedWithActionAndModelUser()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            model.Parameters.User = "clerk";
            Customer customer = AddCustomer(model, "H1");
            customer.Name = "Changed";
            customer.Save();
            customer.Delete(true);

            // Reads the archive table directly with raw SQL, ordered by Time.
            List<object[]> rows = ShopDatabase.Query(((SqlCeProvider)model.Provider).ConnectionString, "select Name, Action, UserName from CustomerArchive order by Time");
            // Each row joins Name, Action and UserName: insert (I), update (U) and delete (D), all
            // by the model user. The delete row still holds the last saved name.
            Assert.Equal(new[] { "Name H1 I clerk", "Changed U clerk", "Changed D clerk" }, rows.Select(it => string.Join(" ", it)));
        }

        [Fact]
        public void ImmediateManyToOneLinkIsLoadedOncePerParent()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            AddCustomer(model, "L1", null, 1m, 2m, 3m);
            AddCustomer(model, "L2", null, 4m);

            // Recorded turns DbDebugInfo on only while this Select runs; Total < 4 matches L1's
            // three orders.
            List<Order> orders = ShopDatabase.Recorded(() => model.Order.Select(new Condition(0, "Total < @max", "Total", new NValue("@max", 4m))));

            Assert.Equal(3, orders.Count);
            // The last recorded command against this database that reads from Customer loads the
            // parents. Running it again returns one row, so the three orders share one parent
            // load.
            DbDebugInfo parents = DbDebugInfo.Info.Last(it => it.ConnectionString == ((SqlCeProvider)model.Provider).ConnectionString && it.CommandText.Contains("from Customer"));
            Assert.Single(ShopDatabase.Query(parents.ConnectionString, parents.CommandText, parents.Parameters.ToArray()));
            // The three orders must hold the very same Customer instance.
            Assert.All(orders, it => Assert.Same(orders[0].Customer, it.Customer));
            Assert.Equal("L1", orders[0].Customer.Code);
            // Changing the foreign key in memory drops the loaded parent; no customer 999 exists,
            // so Customer becomes null while CustomerId keeps 999.
            orders[0].CustomerId = 999;
            Assert.Null(orders[0].Customer);
            Assert.Equal(999, orders[0].CustomerId);
            // Nothing was saved, so L1 read again still has all three orders.
            Assert.Equal(new[] { 1m, 2m, 3m }, model.Customer.SelectOne(ByCode("L1")).Orders.ToList().Select(it => it.Total).OrderBy(it => it));
        }

        [Fact]
        public void CacheIsRegisteredLoadedReadCheckedAndCleared()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            AddCustomer(model, "Q1");
            AddCustomer(model, "Q2");

            // Register comes before Load. Loading twice must not duplicate entries, as the two
            // codes read back below show.
            model.Cache.Register<Customer>();
            model.Cache.Load<Customer>(string.Empty, null, null, false);
            model.Cache.Load<Customer>(string.Empty, null, null, false);
            Assert.True(model.Cache.CheckLoaded<Customer>());
            Assert.Equal(new[] { "Q1", "Q2" }, model.Cache.Get<Customer>().Select(it => it.Code).OrderBy(it => it));

            model.Cache.Clear<Customer>();
            Assert.False(model.Cache.CheckLoaded<Customer>());
            // After Clear, Get returns null, not an empty list.
            Assert.Null(model.Cache.Get<Customer>());
        }

        [Fact]
        public void EditSnapshotsAreCancelledAndEnded()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            Customer customer = AddCustomer(model, "E1", "Paris");
            IEditableObject editable = customer;

            editable.BeginEdit();
            customer.City = "Rome";
            // CancelEdit goes back to the snapshot taken at BeginEdit, which gives "Paris".
            editable.CancelEdit();
            Assert.Equal("Paris", customer.City);
            customer.City = "Rome";
            editable.BeginEdit();
            // "Rome" was set before this BeginEdit, so it is part of the snapshot and survives
            // CancelEdit.
            editable.CancelEdit();
            Assert.Equal("Rome", customer.City);

            editable.BeginEdit();
            customer.City = "Oslo";
            // EndEdit keeps "Oslo", and the following Save writes it to the database.
            editable.EndEdit();
            customer.Save();
            Assert.Equal("Oslo", model.Customer.SelectOne(ByCode("E1")).City);
        }

        [Fact]
        public void CancelledEditKeepsTheOrdersListTrackingDeletes()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            AddCustomer(model, "E2", null, 1m, 2m);
            Customer customer = model.Customer.SelectOne(ByCode("E2"));
            IEditableObject editable = customer;
            Assert.Equal(2, customer.Orders.Count);

            editable.BeginEdit();
            // A cancelled edit with no changes must leave the Orders list still tracking deletes,
            // so the delete below is saved and one order remains.
            editable.CancelEdit();
            customer.Orders[0].Delete();
            customer.Save();
            Assert.Single(customer.Orders.ToList());
        }

        [Fact]
        public void DataBindingEditOfAnAutoModeItemCanBeCancelled()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            IEditableObject order = AddCustomer(model, "E3", null, 1m).Orders[0];
            // There are no assertions; the test passes if BeginEdit and CancelEdit on the saved
            // order throw nothing.
            order.BeginEdit();
            order.CancelEdit();
        }

        [Fact]
        public void ManualFieldsAreSavedWhenSetAndKeptWhenNotLoaded()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            Customer customer = model.Customer.New();
            customer.Code = "M1";
            customer.Name = "Manual";
            // Notes is set on the new item, so the insert stores it.
            customer.Notes = "first";
            customer.Save();

            Customer read = model.Customer.SelectOne(ByCode("M1"));
            // A normal select leaves Notes unloaded, so it reads as null.
            Assert.Null(read.Notes);
            read.Name = "Renamed";
            // Saving while Notes is unloaded must leave the stored "first" as it is.
            read.Save();
            // The final true argument makes the select load the manual fields too.
            Customer full = model.Customer.SelectOne(string.Empty, null, ByCode("M1"), true);
            Assert.Equal("first", full.Notes);
            Assert.Equal("Renamed", full.Name);

            // Setting Notes on an item that never loaded it still gets it saved.
            read.Notes = "second";
            read.Save();
            ((IBaseItem)read).ManualLoad("Notes");
            Assert.Equal("second", read.Notes);
            Assert.Equal("second", model.Customer.SelectOne(string.Empty, null, ByCode("M1"), true).Notes);

            read.Name = "Not saved";
            ((IBaseItem)read).Reload();
            Assert.Equal("Renamed", read.Name);
            Assert.Equal(ItemStates.Actual, ((IBaseItem)read).State);
        }

        [Fact]
        public void ImageAndXmlFieldsAreSavedReadAndUsedInConditions()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            // A 4 by 3 bitmap with one red pixel, compared pixel by pixel after the read.
            Bitmap photo = new Bitmap(4, 3);
            photo.SetPixel(1, 1, Color.Red);
            Customer customer = model.Customer.New();
            customer.Code = "I1";
            customer.Name = "Image";
            customer.Photo = photo;
            customer.Profile = "<profile><vip>true</vip></profile>";
            customer.Save();

            Customer read = model.Customer.SelectOne(ByCode("I1"));
            Assert.Equal("<profile><vip>true</vip></profile>", read.Profile);
            Assert.True(XImage.Compare(photo, read.Photo));
            // DbType.Object with BinaryType Image lets the image itself serve as a parameter in
            // the where clause.
            NValue image = new NValue("@photo", read.Photo, DbType.Object) { BinaryType = BinaryTypes.Image };
            Assert.Equal("I1", model.Customer.SelectOne(new Condition("Photo = @photo", image)).Code);
        }

        [Fact]
        public void TrackedSavesAreReplayedIntoAnotherDatabase()
        {
            // Only the source tracks saves; the destination is a second, empty database.
            ShopModel source = ShopDatabase.OpenSqlCe(true);
            ShopModel destination = ShopDatabase.OpenSqlCe();
            Customer customer = AddCustomer(source, "S1", null, 9m);
            customer.City = "Paris";
            customer.Save();
            // City is set and then cleared, so the replay must apply the latest value and leave
            // the copy's City null.
            customer.City = null;
            customer.Save();
            bool called = false;

            // The callback records whether it got the source and destination models in that order.
            source.Sync(destination, (s, d) => called = s == source && d == destination);

            Customer copy = destination.Customer.SelectOne(ByCode("S1"));
            Assert.True(called);
            Assert.Null(copy.City);
            Assert.Equal(new[] { 9m }, copy.Orders.ToList().Select(it => it.Total));
        }

        [Fact]
        public void RulesOfSourcesKeysAndReadOnlyItems()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            AddCustomer(model, "R1");

            // An unknown source name raises exactly CoreException; "Active" may raise any
            // CoreException subtype.
            Assert.Throws<CoreException>(() => model.Customer.Select("Nope"));
            Assert.ThrowsAny<CoreException>(() => model.Customer.Select("Active"));
            // Adds a row straight into CustomerCodes, after which the CustomerName Codes call must
            // fail with a CoreException type.
            ShopDatabase.Query(((SqlCeProvider)model.Provider).ConnectionString, "insert into CustomerCodes (Code, Name) values (@code, @name)", new SqlCeParameter("@code", "R1"), new SqlCeParameter("@name", "Name R1"));
            Assert.ThrowsAny<CoreException>(() => model.CustomerName.Codes());
            var procedureModel = new ShopModel(new SqlProvider("Data Source=(local)"));
            Assert.ThrowsAny<CoreException>(() => procedureModel.Order.Select("Big", new List<NValue> { new NValue("@min", 1m) }, new Condition(1)));

            CustomerName name = model.CustomerName.SelectOne(ByCode("R1"));
            name.Name = "Read only";
            // CustomerName is read-only: Save writes nothing, so the state stays Actual and
            // Customer keeps "Name R1".
            name.Save();
            Assert.Equal(ItemStates.Actual, ((IBaseItem)name).State);
            Assert.Equal("Name R1", model.Customer.SelectOne(ByCode("R1")).Name);

            Customer nameless = model.Customer.New();
            nameless.Code = "R2";
            nameless.Name = null;
            // A null Name is rejected by the database with a DbException, and the item stays New.
            Assert.ThrowsAny<DbException>(() => nameless.Save());
            Assert.Equal(ItemStates.New, ((IBaseItem)nameless).State);
            // A misspelled column name reaches the provider, whose DbException passes through.
            Assert.ThrowsAny<DbException>(() => model.Customer.Select(new Condition("Cty = @town", new NValue("@town", "Oslo"))));

            pelterel.Valviza.Design.Model design = pelterel.Valviza.Design.Model.Load(ShopDatabase.File("Shop.sxm"));
            // Points the first Order link's primary key at a field that does not exist in the
            // compiled model.
            design.Items.First(it => it.Name == "Order").Links[0].Keys[0].Primary = "Nope";
            dynamic broken = ShopDatabase.OpenGenerated(design);
            // Reading broken.Order through dynamic wraps the error in TargetInvocationException.
            // The inner exception must be exactly CoreException, and a second access must fail the
            // same way.
            for (int i = 0; i < 2; i++)
                Assert.IsType<CoreException>(Assert.Throws<TargetInvocationException>(() => broken.Order).InnerException);
        }
    }
}
