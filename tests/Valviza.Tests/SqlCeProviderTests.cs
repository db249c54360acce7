using System;
using System.Collections.Generic;
using pelterel.Valviza;
using Shop;
using Xunit;

namespace Valviza.Tests
{
    /// <summary>
    /// The runtime library (003) through the generated Shop model over SqlCeProvider and the SQL CE stand-in.
    /// </summary>
    public class SqlCeProviderTests
    {
        [Fact]
        public void ItemIsInsertedReadBackUpdatedAndDeleted()
        {
            ShopModel model = ShopDatabase.OpenSqlCe();
            Customer customer = model.Customer.New();
            customer.Code = "A1";
            customer.Name = "Alpha";
            customer.Save();
            Assert.NotEqual(0, customer.Id);

            Customer read = model.Customer.SelectByKey(new List<NValue> { new NValue("Id", customer.Id) });
            Assert.Equal("Alpha", read.Name);
            read.Name = "Alpha Ltd";
            read.Save();
            Assert.Equal("Alpha Ltd", model.Customer.SelectOne(new Condition("Code = @code", new NValue("@code", "A1"))).Name);

            read.Delete(true);
            Assert.Empty(model.Customer.Select());
        }
    }
}
