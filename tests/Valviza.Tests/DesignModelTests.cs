/*
 * These tests load the Shop.sxm design model that is copied beside the tests and change it through
 * its own API or through the designer's property descriptors. They then check the saved file, the
 * generated C# code and how field renames reach links. Several checks compare with the checked-in
 * Shop.sxm and Shop.cs.txt text by text, so any change to saving or code generation output must be
 * matched in those files. One test compiles the generated code with ShopDatabase.OpenGenerated and
 * runs it against a new SQL CE database. The culture test switches the thread culture and puts it
 * back in a finally block.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using pelterel;
using pelterel.Valviza.Design;
using Xunit;

namespace Valviza.Tests
{
    /// <summary>
    /// The design model (pelterel.Valviza.Design): model files, the designer's property descriptors and code generation.
    /// </summary>
    public class DesignModelTests
    {
        /// <summary>
        /// Builds a unique path in the system temp folder from a GUID without creating the file, so
        /// tests never share a file.
        /// </summary>
        private static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Loads the model, saves it and loads it again; the list of names also fixes the order in
        /// which items come out of the file.
        /// </summary>
        [Fact]
        public void ModelFileIsLoadedSavedAndLoadedAgainWithTheSameContent()
        {
            string file = TempFile(".sxm");
            Model model = Model.Load(ShopDatabase.File("Shop.sxm"));
            Assert.Equal(new[] { "Customer", "Order", "Product", "Supplier", "CustomerName" }, model.Items.Select(it => it.Name));
            model.SaveAs(file);

            // The comparison is on whole file text, so even whitespace or attribute order written
            // by SaveAs must match the checked-in file.
            Assert.Equal(File.ReadAllText(ShopDatabase.File("Shop.sxm")), File.ReadAllText(file));
            Assert.Equal(File.ReadAllText(ShopDatabase.File("Shop.cs.txt")), Model.Load(file).GenerateCode());
        }

        [Fact]
        public void FileWithoutDesignSectionAndMissingFileAreLoaded()
        {
            string older = TempFile(".sxm"), missing = TempFile(".sxm");
            // Drops every line that contains the ModelDesign element text, so the loader sees a
            // file without a design section; all five items must still load.
            File.WriteAllLines(older, File.ReadAllLines(ShopDatabase.File("Shop.sxm")).Where(line => !line.Contains("<ModelDesign")));
            Assert.Equal(5, Model.Load(older).Items.Count);

            // A path with no file behind it loads as a model, and Save writes to that same path,
            // with a design section added.
            Model.Load(missing).Save();
            Assert.Contains("<ModelDesign", File.ReadAllText(missing));
        }

        /// <summary>
        /// A minimal BaseItem subclass that stores one DateTime through GetDateTime and
        /// SetDateTime, so the value storage can be tested without any model.
        /// </summary>
        private class Stamped : BaseItem
        {
            public DateTime At { get { return GetDateTime("At"); } set { SetDateTime("At", value); } }
        }

        [Fact]
        public void ValuesWrittenUnderOneCultureReadBackUnderAnother()
        {
            // Kept so that the finally block can restore the thread's culture even when an
            // assertion fails.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            string file = TempFile(".sxm");
            DateTime at = new DateTime(2024, 3, 1, 10, 20, 30, 456);
            try
            {
                // de-DE writes 1.5 as "1,5". If the saved text followed the culture, the en-US
                // load below would misread Scale and Left.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Model model = Model.Load(ShopDatabase.File("Shop.sxm"));
                model.Design.Scale = 1.5m;
                model.Items[0].Design.Left = 12.5;
                model.SaveAs(file);
                // Set under de-DE and read back under en-US at the assertion below. The value has
                // 456 milliseconds, so the stored form must keep sub-second precision as well as
                // be culture-independent.
                Stamped stamped = new Stamped { At = at };

                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                Model loaded = Model.Load(file);
                Assert.Equal(1.5m, loaded.Design.Scale);
                Assert.Equal(12.5, loaded.Items[0].Design.Left);
                Assert.Equal(at, stamped.At);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void GeneratedCodeIsTheCheckedInExampleCode()
        {
            // The same code check as in the round trip, but straight from the checked-in model
            // without saving it first.
            Assert.Equal(File.ReadAllText(ShopDatabase.File("Shop.cs.txt")), Model.Load(ShopDatabase.File("Shop.sxm")).GenerateCode());
        }

        [Fact]
        public void FormatToStringRenumbersTheFieldPlaceholders()
        {
            // Uses the compiled Shop.Customer class; its ToString must join Code and Name as "A1 -
            // Alpha".
            Assert.Equal("A1 - Alpha", new Shop.Customer { Code = "A1", Name = "Alpha" }.ToString());
        }

        [Fact]
        public void DescriptorShowsArchivePropertiesOnlyForAnArchivedItemAndSetsThem()
        {
            Model model = Model.Load(ShopDatabase.File("Shop.sxm"));
            Item order = model.Items.First(it => it.Name == "Order");
            // The designer's descriptor for the Order item; the property set it returns depends on
            // the item's current values.
            ICustomTypeDescriptor descriptor = ((IDesignedType)order).CurrentDescriptor;
            Attribute[] browsable = { BrowsableAttribute.Yes };
            // With the Browsable(true) filter, ArchiveDbObject is absent while Order is not
            // archived.
            Assert.Null(descriptor.GetProperties(browsable)["ArchiveDbObject"]);

            // Set through the unfiltered collection. The filtered lookup on the next line now
            // finds ArchiveDbObject, so the properties are worked out again on each GetProperties
            // call.
            descriptor.GetProperties()["IsArchived"].SetValue(order, true);
            descriptor.GetProperties(browsable)["ArchiveDbObject"].SetValue(order, "OrderArchive");

            Assert.Equal("OrderArchive", order.Archive.DbObject);
            // Only DbObject was set, yet the generated attribute also carries DbObjectType =
            // ArchiveTargetTypes.Table.
            Assert.Contains("[Archive(DbObject = \"OrderArchive\", DbObjectType = ArchiveTargetTypes.Table)]", model.GenerateCode());
        }

        [Fact]
        public void DesignerSettingsGiveItemsThatLoad()
        {
            Model model = Model.Load(ShopDatabase.File("Shop.sxm"));
            Item customer = model.Items.First(it => it.Name == "Customer");
            ((IDesignedType)customer).CurrentDescriptor.GetProperties()["ExtendedSaveSettings"].SetValue(customer, true);
            // Asks each Customer field for its properties after ExtendedSaveSettings is turned on.
            // The results are discarded, so this only checks that building them does not throw.
            foreach (Field field in customer.Fields)
                ((IDesignedType)field).CurrentDescriptor.GetProperties();
            Field total = model.Items.First(it => it.Name == "Order").Fields.First(it => it.Name == "Total");
            ((IDesignedType)total).CurrentDescriptor.GetProperties()["IsManualLoad"].SetValue(total, true);
            ((IDesignedType)total).CurrentDescriptor.GetProperties();

            // Compiles the changed model into a namespace of its own; the result is dynamic
            // because its types exist only at run time.
            dynamic shop = ShopDatabase.OpenGenerated(model);
            dynamic alpha = shop.Customer.New();
            alpha.Code = "A1";
            alpha.Name = "Alpha";
            dynamic order = alpha.Orders.Add();
            order.Number = "A1-1";
            order.Total = 5m;
            order.Date = DateTime.Today;
            alpha.Save();

            dynamic read = shop.Order.Select()[0];
            // Total was marked IsManualLoad, so a plain Select leaves it null until
            // ManualLoad("Total") reads it.
            Assert.Null(read.Total);
            ((pelterel.Valviza.IBaseItem)read).ManualLoad("Total");
            Assert.Equal(5m, read.Total);
            alpha.Delete(true);
            Assert.Empty(shop.Customer.Select());
        }

        [Fact]
        public void DescriptorShowsTheModelCacheModeAndSetsIt()
        {
            Model model = Model.Load(ShopDatabase.File("Shop.sxm"));
            // Filtered to browsable properties, so CacheRegisterMode must be one the designer
            // shows.
            PropertyDescriptorCollection properties = ((IDesignedType)model).CurrentDescriptor.GetProperties(new Attribute[] { BrowsableAttribute.Yes });
            properties["CacheRegisterMode"].SetValue(model, CacheRegisterModes.Auto);

            Assert.Contains("base(connection, CacheRegisterModes.Auto, syncTracking)", model.GenerateCode());
        }

        [Fact]
        public void QuotesAndBackslashesInAFieldDescriptionAreEscapedInTheGeneratedCode()
        {
            Model model = Model.Load(ShopDatabase.File("Shop.sxm"));
            Item customer = model.Items.First(it => it.Name == "Customer");
            customer.GenerateFieldDescription = true;
            // The C# literal holds two double quotes and one backslash, the characters a C# string
            // must escape.
            customer.Fields.First(f => f.Name == "Code").Description = "Code from the \"OKPO\" register, C:\\OKPO";

            string code = model.GenerateCode();
            // Both the FieldInfo argument and the Description attribute must carry the text with
            // \" and \\ escapes, or the generated code would not compile.
            Assert.Contains("new FieldInfo(\"Code\", \"Code\", DbType.String, \"Code from the \\\"OKPO\\\" register, C:\\\\OKPO\");", code);
            Assert.Contains("[System.ComponentModel.Description(\"Code from the \\\"OKPO\\\" register, C:\\\\OKPO\")]", code);
        }

        [Fact]
        public void RenamingAFieldRenamesBothSidesOfASelfLinkKey()
        {
            Model model = Model.Load(ShopDatabase.File("Shop.sxm"));
            Item order = model.Items.First(it => it.Name == "Order");
            // Pointing the first Order link at Order itself makes both sides of its key belong to
            // the same item.
            order.Links[0].Foreign = "Order";
            // Renaming Id must also rename the key's Foreign side, because that side now names a
            // field of the same item.
            order.Fields.First(f => f.Name == "Id").Name = "No";

            Assert.Equal("No", order.Links[0].Keys[0].Foreign);
        }

        [Fact]
        public void RenamingAFieldLeavesLinkParametersOfOtherItems()
        {
            Model model = Model.Load(ShopDatabase.File("Shop.sxm"));
            // Only Order.Id is renamed; Customer's RecentOrders link holds "Id" as a parameter
            // value, which must stay as it is.
            model.Items.First(it => it.Name == "Order").Fields.First(f => f.Name == "Id").Name = "OrderId";

            Link recentOrders = model.Items.First(it => it.Name == "Customer").Links.First(l => l.Name == "RecentOrders");
            Assert.Equal("Id", recentOrders.Parameters.First(p => p.Name == "@customerId").Value);
        }

        [Fact]
        public void ClonedLinkKeepsItsDeleteRuleAndDescription()
        {
            Model model = Model.Load(ShopDatabase.File("Shop.sxm"));
            Link orders = model.Items.First(it => it.Name == "Customer").Links.First(l => l.Name == "Orders");
            orders.Description = "Orders of the customer";
            // The clone must carry DeleteRule (Cascade in Shop.sxm) and the Description set just
            // before.
            Link copy = orders.Clone();

            Assert.Equal(LinkRules.Cascade, copy.DeleteRule);
            Assert.Equal("Orders of the customer", copy.Description);
        }

        [Fact]
        public void ExtCodeGetsAPartialClassForEachNewItemAndFollowsARename()
        {
            Model model = Model.Load(ShopDatabase.File("Shop.sxm"));
            string file = TempFile(".ext.cs");
            // An extension file in namespace Old with a single Customer partial class that has a
            // hand-written constructor.
            File.WriteAllText(file, "using pelterel.Valviza;\n\nnamespace Old\n{\n\tpublic partial class Customer : BaseItem\n\t{\n\t\tpublic Customer(int id) { }\n\t}\n}\n");
            model.Items.First(it => it.Name == "Customer").Name = "Client";
            // UpdateExtCode rewrites the file in place: it moves it to the model's namespace,
            // renames Customer to Client while keeping its constructor, and adds a partial class
            // for each item the file lacks.
            model.UpdateExtCode(file);

            string code = File.ReadAllText(file);
            Assert.Contains("namespace Shop", code);
            Assert.Contains("public partial class Client : BaseItem", code);
            Assert.Contains("public Client(int id)", code);
            foreach (string name in new[] { "Order", "Product", "Supplier" })
                Assert.Contains("public partial class " + name + " : BaseItem", code);
        }

        [Fact]
        public void DatabaseTypeNamesMapToFieldTypes()
        {
            // The database type name is trimmed and matched without regard to case, so " NVarChar
            // " maps to String.
            Assert.Equal(FieldTypes.String, XFieldTypes.GetTypeByDbType(" NVarChar "));
            Assert.Equal(FieldTypes.Decimal, XFieldTypes.GetTypeByDbType("money"));
            Assert.Equal(FieldTypes.Guid, XFieldTypes.GetTypeByDbType("uniqueidentifier"));
            // A type name with no mapping raises CoreException rather than returning a default.
            Assert.Throws<CoreException>(() => XFieldTypes.GetTypeByDbType("geography"));
        }

        [Fact]
        public void FloatAndBinaryResultColumnsMapToFieldTypes()
        {
            // Maps CLR result column types: double to Double and byte[] to Binary.
            Assert.Equal(FieldTypes.Double, XFieldTypes.GetTypeBySysType(typeof(double)));
            Assert.Equal(FieldTypes.Binary, XFieldTypes.GetTypeBySysType(typeof(byte[])));
        }
    }
}
