/*
 * Builds the Shop catalog by hand and prints what DatabaseHelper makes of it. CreateShop fills one
 * Server with one database whose objects reference each other in a chain: the procedure uses the
 * view, the view uses both tables, the function uses Order, and Order uses Customer. A system
 * table, a system procedure and a user without a login sit beside them. Main asks one helper for
 * the summary first, because GetObjectCollection picks its list out of that summary. It then asks
 * for table, view and procedure documents aimed at three server versions.
 */
using System;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using SQLDocumentationX;
using Index = Microsoft.SqlServer.Management.Smo.Index;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Fills a stand-in server with one database, Shop, as SQL Server's catalog would hold it.
        /// </summary>
        public static Database CreateShop()
        {
            // The connection only names the server; its name, local, becomes the first level of
            // every object's Urn.
            Server svr = new Server(new ServerConnection("local"));
            Database db = new Database(svr, "Shop")
            {
                DatabaseGuid = new Guid("5d3f1c2a-7b1e-4c7a-9a61-0f2b8e4d6c11"),
                CreateDate = new DateTime(2026, 1, 5),
                Owner = "sa"
            };
            // The database must be in the server's list, because the search for objects that
            // reference a given one looks through the server's databases; without this step that
            // search would find nothing.
            svr.Databases.Add(db);
            db.Properties.Add(new Property("Collation", "Latin1_General_CI_AS"));
            db.ExtendedProperties.Add(new ExtendedProperty("MS_Description", "The shop's orders"));
            // Marked default so that the database's DefaultFileGroup yields PRIMARY rather than an
            // empty string.
            FileGroup primary = new FileGroup { Name = "PRIMARY", IsDefault = true };
            primary.Files.Add(new DataFile { Name = "Shop", FileName = "/var/opt/mssql/data/Shop.mdf" });
            db.FileGroups.Add(primary);
            db.LogFiles.Add(new LogFile { Name = "Shop_log", FileName = "/var/opt/mssql/data/Shop_log.ldf" });
            db.Users.Add(new User { Name = "shop_app", Login = "shop_app", LoginType = LoginType.SqlLogin });
            // guest has no login, so the tests expect the summary to list only shop_app.
            db.Users.Add(new User { Name = "guest" });

            Table customer = new Table { Parent = db, Name = "Customer" };
            customer.Columns.Add(new Column { Name = "Id", DataType = "int", InPrimaryKey = true });
            customer.Columns.Add(new Column { Name = "Name", DataType = "nvarchar(100)" });
            Table order = new Table { Parent = db, Name = "Order" };
            order.Properties.Add(new Property("RowCount", 42));
            order.ExtendedProperties.Add(new ExtendedProperty("MS_Description", "A customer's order"));
            order.Columns.Add(new Column { Name = "Id", DataType = "int", InPrimaryKey = true });
            Column customerId = new Column { Name = "CustomerId", DataType = "int", IsForeignKey = true };
            customerId.ExtendedProperties.Add(new ExtendedProperty("MS_Description", "Who ordered"));
            order.Columns.Add(customerId);
            order.Columns.Add(new Column { Name = "Note", DataType = "nvarchar(max)", Nullable = true });
            order.Indexes.Add(new Index { Name = "PK_Order", IsClustered = true });
            order.Triggers.Add(new Trigger { Name = "trg_Order_Insert", Insert = true });
            // Order references Customer, so dependency-ordered scripts put Customer's CREATE TABLE
            // before Order's, and Customer shows as something Order depends on.
            order.References.Add(customer);
            // Index order matters to Main and the tests: Customer is 0 and Order is 1. The system
            // table sysdiagrams, 2, is expected to be left out of the summary.
            db.Tables.AddRange(new[] { customer, order, new Table { Parent = db, Name = "sysdiagrams", IsSystemObject = true } });

            View view = new View
            {
                Parent = db,
                Name = "CustomerOrders",
                Text = "CREATE VIEW dbo.CustomerOrders AS SELECT c.Name, o.Id FROM dbo.Customer c JOIN dbo.[Order] o ON o.CustomerId = c.Id"
            };
            view.References.AddRange(new[] { customer, order });
            db.Views.Add(view);
            StoredProcedure procedure = new StoredProcedure
            {
                Parent = db,
                Name = "GetCustomerOrders",
                Text = "CREATE PROCEDURE dbo.GetCustomerOrders @Name nvarchar(100) AS SELECT Id FROM dbo.CustomerOrders WHERE Name = @Name"
            };
            // The procedure references only the view; the walk reaches both tables from it
            // transitively, through the view's references.
            procedure.References.Add(view);
            db.StoredProcedures.AddRange(new[] { procedure, new StoredProcedure { Parent = db, Name = "sp_helpdiagrams", IsSystemObject = true } });
            UserDefinedFunction function = new UserDefinedFunction
            {
                Parent = db,
                Name = "OrderCount",
                Text = "CREATE FUNCTION dbo.OrderCount(@CustomerId int) RETURNS int AS BEGIN RETURN (SELECT COUNT(*) FROM dbo.[Order] WHERE CustomerId = @CustomerId) END"
            };
            function.References.Add(order);
            db.UserDefinedFunctions.Add(function);
            return db;
        }

        public static void Main()
        {
            Database db = CreateShop();
            DatabaseHelper helper = new DatabaseHelper();
            XDocument summary = helper.GetDatabaseSummary(db);
            Console.WriteLine(summary);
            Console.WriteLine(helper.GetObjectCollection("Tables", summary));
            // Tables[1] is Order; db.Parent is the Server whose databases the dependency search
            // and the scripter read.
            Console.WriteLine(helper.GetTableView(db.Tables[1], db.Parent, "SQL Server 2000", "Table"));
            Console.WriteLine(helper.GetTableView(db.Views[0], db.Parent, "SQL Server 2005", "View"));
            Console.WriteLine(helper.GetProcedure(db.StoredProcedures[0], db.Parent, "SQL Server 2008", "StoredProcedure"));
        }
    }
}
