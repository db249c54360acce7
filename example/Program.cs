/*
 * Fills and prints a small shop database through the generated model. It requires exactly one
 * argument and runs the table script only when that file is absent. It then saves two customers
 * with two orders each and prints them. Last, it renames the first customer, deletes the second
 * and prints again.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using pelterel.Valviza;

namespace Shop
{
    /// <summary>
    /// The library's example: the generated Shop model over SQL Server Compact, on the database file
    /// named on the command line (its tables are created when the file is new).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Shop.exe <database file>");
                // Exit code 2 marks a wrong argument count; a full run returns 0.
                return 2;
            }
            string connection = "Data Source=" + args[0];
            if (!File.Exists(args[0]))
                CreateTables(connection);

            ShopModel model = new ShopModel(new SqlCeProvider(connection));
            // The Standard archive type takes its user from this User model parameter, and it is
            // set here before any save.
            model.Parameters.User = Environment.UserName;

            foreach (string[] data in new[] { new[] { "A1", "Alpha", "Paris" }, new[] { "B2", "Beta", "Oslo" } })
            {
                Customer customer = model.Customer.New();
                customer.Code = data[0];
                customer.Name = data[1];
                customer.City = data[2];
                for (int i = 1; i <= 2; i++)
                {
                    Order order = customer.Orders.Add();
                    // Customer A1 gets order A1-1 with Total 10 and order A1-2 with Total 20.
                    // CustomerId is never set by hand; only the Orders link ties each order to its
                    // customer.
                    order.Number = data[0] + "-" + i;
                    order.Total = 10m * i;
                    order.Date = DateTime.Today;
                }
                customer.Save();
            }
            Print("saved", model);

            Customer alpha = model.Customer.SelectOne(new Condition("Code = @code", new NValue("@code", "A1")));
            alpha.Name = "Alpha Ltd";
            alpha.Save();
            // B2 is looked up by code just as A1 was; Customer's Orders link carries a cascade
            // delete rule.
            model.Customer.SelectOne(new Condition("Code = @code", new NValue("@code", "B2"))).Delete(true);
            Print("changed and deleted", model);
            return 0;
        }

        private static void Print(string title, ShopModel model)
        {
            Console.WriteLine(title + ":");
            foreach (Customer customer in model.Customer.Select(new Condition(0, "City is not null", "Code")))
            {
                // Customer and Order print through their ToString, built from Code and Name or
                // from Number alone; order.Customer is the immediately loaded link back to the
                // customer.
                Console.WriteLine("  " + customer + " (" + customer.City + ")");
                foreach (Order order in customer.Orders)
                    Console.WriteLine("    " + order + " " + order.Total + " of " + order.Customer);
            }
        }

        private static void CreateTables(string connection)
        {
            string script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shop.sqlce.sql"));
            using (SqlCeConnection cn = new SqlCeConnection(connection))
            {
                cn.Open();
                // Empty pieces, such as the one after a final semicolon, are skipped, so the
                // script may end with ';'.
                foreach (string statement in script.Split(';'))
                {
                    if (statement.Trim().Length > 0)
                        new SqlCeCommand(statement, cn).ExecuteNonQuery();
                }
            }
        }
    }
}
