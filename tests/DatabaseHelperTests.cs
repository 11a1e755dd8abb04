/*
 * Runs DatabaseHelper against the Shop database that the example builds and checks the XML it
 * returns. Names turns a list element into the Name values of its children in document order, so
 * the assertions pin both content and order. The last test makes a procedure whose Parent is shop
 * without adding it to any list.
 */
using System.Linq;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Smo;
using SQLDocumentationX;
using Xunit;

namespace Tests
{
    /// <summary>Runs the four jobs on the example's Shop database.</summary>
    public class DatabaseHelperTests
    {
        /// <summary>
        /// Built once for the whole class; helper is new for each test, since xUnit creates a fresh
        /// instance of the class for every test.
        /// </summary>
        private static readonly Database shop = Example.Program.CreateShop();
        private readonly DatabaseHelper helper = new DatabaseHelper();

        private static string[] Names(XElement list)
        {
            // A child with no Name element gives null in the array, because casting a missing
            // element to string gives null.
            return list.Elements().Select(e => (string)e.Element("Name")).ToArray();
        }

        [Fact]
        public void SummaryLeavesOutSystemObjectsAndUsersWithoutLogin()
        {
            XElement db = helper.GetDatabaseSummary(shop).Root;
            Assert.Equal("Shop", (string)db.Attribute("Name"));
            Assert.Equal("PRIMARY", (string)db.Element("FileGroups").Attribute("Default"));
            Assert.Equal("/var/opt/mssql/data/Shop_log.ldf", (string)db.Element("LogFiles").Element("LogFile").Element("FileName"));
            Assert.Equal(new[] { "shop_app" }, Names(db.Element("Users")));
            Assert.Equal("1", (string)db.Element("Users").Attribute("Count"));
            // The expected count is 2 of Shop's 3 tables, sysdiagrams being a system object.
            Assert.Equal("2", (string)db.Element("Tables").Attribute("Count"));
            Assert.Equal(new[] { "Customer", "Order" }, Names(db.Element("Tables")));
            Assert.Equal(new[] { "CustomerOrders" }, Names(db.Element("Views")));
            Assert.Equal(new[] { "OrderCount" }, Names(db.Element("Functions")));
            Assert.Equal(new[] { "GetCustomerOrders" }, Names(db.Element("StoredProcedures")));
        }

        [Fact]
        public void ObjectCollectionListsOneKindOfTheSummary()
        {
            XElement items = helper.GetObjectCollection("StoredProcedures", helper.GetDatabaseSummary(shop)).Root;
            Assert.Equal("1", (string)items.Attribute("Count"));
            Assert.Equal(new[] { "GetCustomerOrders" }, Names(items));
        }

        [Fact]
        public void TableViewHoldsTheTableItsDependenciesAndScript()
        {
            XElement table = helper.GetTableView(shop.Tables[1], shop.Parent, "SQL Server 2008", "Table").Root;
            Assert.Equal("Order", (string)table.Attribute("Name"));
            Assert.Equal(new[] { "Id", "CustomerId", "Note" }, Names(table.Element("Columns")));
            Assert.Equal("true", (string)table.Element("Columns").Elements().ElementAt(1).Element("IsForeignKey"));
            Assert.Equal(new[] { "PK_Order" }, Names(table.Element("Indexes")));
            Assert.Equal(new[] { "trg_Order_Insert" }, Names(table.Element("Triggers")));
            // Order references Customer, so Customer is expected among what Order uses. The view
            // and the function reference Order directly, and the procedure reaches it through the
            // view, so all three are expected as objects that use it.
            Assert.Equal(new[] { "Customer" }, Names(table.Element("ChildDependencies")));
            Assert.Equal(new[] { "CustomerOrders", "OrderCount", "GetCustomerOrders" }, Names(table.Element("ParentDependencies")));
            string script = table.Element("Script").Value;
            // InRange(actual, low, high) requires Customer's CREATE TABLE to be found and to start
            // no later than Order's, since the walk puts a referenced table first.
            Assert.InRange(script.IndexOf("CREATE TABLE [dbo].[Customer]"), 0, script.IndexOf("CREATE TABLE [dbo].[Order]"));
            // This text comes from the description on CustomerId, scripted as a column-level
            // extended property.
            Assert.Contains("@level1name=N'Order', @level2type=N'COLUMN', @level2name=N'CustomerId'", script);
        }

        [Fact]
        public void ProcedureHoldsWhatItUsesAndItsScript()
        {
            XElement procedure = helper.GetProcedure(shop.StoredProcedures[0], shop.Parent, "SQL Server 2008", "StoredProcedure").Root;
            // Expected transitively: the procedure references the view, which references both
            // tables.
            Assert.Equal(new[] { "CustomerOrders", "Customer", "Order" }, Names(procedure.Element("ChildDependencies")));
            Assert.Empty(procedure.Element("ParentDependencies").Elements());
            string script = procedure.Element("Script").Value;
            // USE [Shop] must come before the view, and the view before the procedure that uses
            // it.
            Assert.InRange(script.IndexOf("CREATE VIEW"), script.IndexOf("USE [Shop]"), script.IndexOf("CREATE PROCEDURE"));
        }

        [Theory]
        [InlineData("SQL Server 2000", "dbo.sysobjects")]
        [InlineData("SQL Server 2005", "sys.objects")]
        [InlineData("SQL Server 2008", "sys.objects")]
        [InlineData("SQL Server 2012", "sys.objects")]
        public void ScriptTargetsTheVersionNamedAndItsHeaderNamesIt(string version, string catalog)
        {
            // Only SQL Server 2000 is expected to give dbo.sysobjects; 2005, 2008 and 2012 all
            // give sys.objects. The header is expected to contain the version text exactly as
            // passed in.
            string script = helper.GetProcedure(shop.UserDefinedFunctions[0], shop.Parent, version, "Function").Root.Element("Script").Value;
            Assert.Contains("--当前按照" + version + "版本生成脚本", script);
            Assert.Contains("--工具:Back end,版本1.0.0.0,Copyright © 2026 Back end,", script);
            Assert.Contains("SELECT * FROM " + catalog + " WHERE", script);
        }

        [Fact]
        public void ProcedureWithoutTextKeepsItsDocumentAndGetsTheScriptError()
        {
            // With no Text, scripting this procedure throws InvalidOperationException. The test
            // expects that message inside the Script element, wrapped in red font markup, while
            // the name and the empty dependency list are still built.
            StoredProcedure broken = new StoredProcedure { Parent = shop, Name = "Broken" };
            XElement procedure = helper.GetProcedure(broken, shop.Parent, "SQL Server 2008", "StoredProcedure").Root;
            Assert.Equal("Broken", (string)procedure.Attribute("Name"));
            Assert.Empty(procedure.Element("ChildDependencies").Elements());
            Assert.Equal("<font color='red'>编写脚本时遇到如下错误:[dbo].[Broken] has no text to script.</font>", procedure.Element("Script").Value);
        }
    }
}
