/*
 * Turns SQL Server Management Objects (SMO) objects into standalone XML documents, each carrying
 * an xml-stylesheet processing instruction that points at an XSLT file under style/.
 * GetDatabaseSummary builds the database-wide document, and GetObjectCollection re-reads one of
 * its sections to build a list page. GetTableView and GetProcedure each describe one object by
 * combining its properties, extended properties, two dependency lists from the dependency walkers,
 * and an HTML-escaped creation script from GetScript. The Server passed in is used for dependency
 * discovery and scripting, so it must be connected to the instance that owns the object.
 */
using System;
using System.Linq;
using System.IO;
using System.Data.SqlClient;
using System.Text;
using System.Xml.Linq;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using Index = Microsoft.SqlServer.Management.Smo.Index;

namespace SQLDocumentationX
{
    /// <summary>
    /// Holds no fields, so each call builds its document only from its arguments and the live SMO
    /// objects it reads.
    /// </summary>
    public class DatabaseHelper
    {
        /// <summary>
        /// Returns a ChildDependencies element with one ChildDependency entry (Type, Schema, Name)
        /// for each node found by walking the object's dependency tree in the
        /// DependencyType.Parents direction.
        /// </summary>
        private XElement GetChildDependency(SqlSmoObject sso, Server svr)
        {
            DependencyWalker dw = new DependencyWalker(svr);
            // Discovery starts from a one-element array, so the tree is rooted at this object
            // alone.
            DependencyTree dTree = dw.DiscoverDependencies(new SqlSmoObject[] { sso }, DependencyType.Parents);

            // The walk includes the starting object itself, which the Urn comparison filters out.
            // The remaining entries are sorted by type name in descending string order, so, for
            // example, View entries come before Table entries.
            return new XElement("ChildDependencies",
                from d in dw.WalkDependencies(dTree)
                where d.Urn != sso.Urn
                orderby d.Urn.Type descending
                select new XElement("ChildDependency",
                    new XElement("Type", d.Urn.Type),
                    new XElement("Schema", d.Urn.XPathExpression.GetAttribute("Schema", d.Urn.Type)),
                    new XElement("Name", d.Urn.XPathExpression.GetAttribute("Name", d.Urn.Type))));
        }

        /// <summary>
        /// Mirrors GetChildDependency but walks in the DependencyType.Children direction and wraps
        /// the entries as ParentDependencies/ParentDependency, with the same self-exclusion and
        /// ordering.
        /// </summary>
        private XElement GetParentDependency(SqlSmoObject sso, Server svr)
        {
            DependencyWalker dw = new DependencyWalker(svr);
            DependencyTree dTree = dw.DiscoverDependencies(new SqlSmoObject[] { sso }, DependencyType.Children);

            return new XElement("ParentDependencies",
                from d in dw.WalkDependencies(dTree)
                where d.Urn != sso.Urn
                orderby d.Urn.Type descending
                select new XElement("ParentDependency",
                    new XElement("Type", d.Urn.Type),
                    new XElement("Schema", d.Urn.XPathExpression.GetAttribute("Schema", d.Urn.Type)),
                    new XElement("Name", d.Urn.XPathExpression.GetAttribute("Name", d.Urn.Type))));
        }

        /// <summary>
        /// Builds the TableView document for a table or view. The type argument is only copied into
        /// the Type attribute, and version is passed through to GetScript. Column entries carry
        /// their own ExtendedProperties with a Count attribute, while the object-level
        /// ExtendedProperties list has no count.
        /// </summary>
        public XDocument GetTableView(TableViewBase tvb, Server svr,string version ,string type)
        {
            // Every SMO collection is enumerated while this tree is built, and both dependency
            // walks and the scripting run before the document is returned, so one call can make
            // several round trips to the server.
            return new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                new XProcessingInstruction("xml-stylesheet", "type='text/xsl' href='style/TableView.xslt'"),
                new XElement("TableView",
                    new XAttribute("Type", type),
                    new XAttribute("Name", tvb.Name),
                    new XAttribute("Schema", tvb.Schema),
                    new XElement("Properties",
                        from Property p in tvb.Properties
                        select new XElement("Property",
                            new XElement("Name", p.Name),
                            new XElement("Value", p.Value))),
                    new XElement("ExtendedProperties",
                        from ExtendedProperty p in tvb.ExtendedProperties
                        select new XElement("ExtendedProperty",
                            new XElement("Name", p.Name),
                            new XElement("Value", p.Value))),
                    new XElement("Columns",
                        from Column c in tvb.Columns
                        select new XElement("Column",
                            new XElement("Name", c.Name),
                            new XElement("Type", c.DataType),
                            new XElement("IsPrimaryKey", c.InPrimaryKey),
                            new XElement("IsForeignKey", c.IsForeignKey),
                            new XElement("Nullable", c.Nullable),
                            new XElement("ExtendedProperties",
                                new XAttribute("Count",c.ExtendedProperties.Count),
                                from ExtendedProperty p in c.ExtendedProperties
                                select new XElement("ExtendedProperty",
                                    new XElement("Name", p.Name),
                                    new XElement("Value", p.Value))))),
                    new XElement("Indexes",
                        from Index i in tvb.Indexes
                        select new XElement("Index",
                            new XElement("Name", i.Name),
                            new XElement("IsClustered", i.IsClustered))),
                    new XElement("Triggers",
                        from Trigger t in tvb.Triggers
                        select new XElement("Trigger",
                            new XElement("Name", t.Name),
                            new XElement("Insert", t.Insert),
                            new XElement("Delete", t.Delete),
                            new XElement("Update", t.Update),
                            new XElement("InsteadOf", t.InsteadOf))),
                    GetChildDependency(tvb, svr),
                    GetParentDependency(tvb, svr),
                    new XElement("Script",
                        new XCData(GetScript(tvb,svr,version)))));
        }

        /// <summary>
        /// Scripts the object as HTML text for the CDATA Script element. Any exception is caught
        /// and returned as a red HTML message, so the caller still gets a complete document when
        /// scripting fails.
        /// </summary>
        private string GetScript(SqlSmoObject sso, Server svr,string version)
        {
            try
            {
                // With WithDependencies set, the output can include statements for objects the
                // target depends on, not just the target itself. IncludeIfNotExists wraps each
                // statement in an existence check, and IncludeDatabaseContext adds a USE
                // statement.
                ScriptingOptions so = new ScriptingOptions();
                so.ExtendedProperties = true;
                so.WithDependencies = true;
                so.IncludeIfNotExists = true;
                so.IncludeDatabaseContext = true;
                // Only these three exact strings set TargetServerVersion. Any other value,
                // including null, leaves the ScriptingOptions default in place while still being
                // printed in the header line.
                switch (version)
                {
                    case "SQL Server 2000":
                        so.TargetServerVersion = SqlServerVersion.Version80;
                        break;
                    case "SQL Server 2005":
                        so.TargetServerVersion = SqlServerVersion.Version90;
                        break;
                    case "SQL Server 2008":
                        so.TargetServerVersion = SqlServerVersion.Version100;
                        break;
                }

                Scripter s = new Scripter(svr);
                s.Options = so;
                // Script returns one string per batch, and each one is written out below followed
                // by a GO line.
                System.Collections.Specialized.StringCollection strC = s.Script(new SqlSmoObject[] { sso });

                StringBuilder sb = new StringBuilder();

                // The two header lines are raw HTML. They identify the version string and the tool
                // details taken from Utility, and the second is stamped with the local time of
                // generation.
                sb.AppendFormat("<font color='red'><b>--当前按照{0}版本生成脚本</b></font><br />",version);

                sb.AppendFormat("<font color='red'><b>--工具:{0},版本{1},{2},生成时间:{3}</b></font><br />", 
                    Utility.AssemblyTitle(), Utility.Version(), Utility.AssemblyCopyright(),DateTime.Now.ToString());

                sb.AppendLine("<br />");
                // Each batch becomes escaped text, a line break, a red GO marker and two more line
                // breaks. An empty collection leaves only the header lines.
                foreach (string str in strC)
                {
                    // The ampersand is replaced first so the entities added for angle brackets are
                    // not escaped again; for example, a<b&c becomes a&lt;b&amp;c. Newlines inside
                    // a batch are left as they are, so line structure relies on how the result is
                    // rendered.
                    sb.AppendLine(str.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
                    sb.AppendLine("<br />");
                    sb.AppendLine("<font color='red'>GO</font>");
                    sb.AppendLine("<br />");
                    sb.AppendLine("<br />");
                }

                return sb.ToString();
            }
            catch(Exception ex)
            {
                // Only the exception message is kept; the stack trace and any partial script are
                // dropped.
                return string.Format("<font color='red'>编写脚本时遇到如下错误:{0}</font>",ex.Message);
            }
        }

        /// <summary>
        /// Builds the Procedure document for any scriptable schema object, not just stored
        /// procedures. The cast to IExtendedProperties assumes the object exposes extended
        /// properties and throws InvalidCastException if it does not.
        /// </summary>
        public XDocument GetProcedure(ScriptSchemaObjectBase ssob, Server svr,string version ,string type)
        {
            // Unlike the table and view document, this one has no columns, indexes or triggers,
            // only properties, dependencies and the script.
            return new XDocument(
               new XDeclaration("1.0", "UTF-8", "yes"),
               new XProcessingInstruction("xml-stylesheet", "type='text/xsl' href='style/procedure.xslt'"),
               new XElement("Procedure",
                    new XAttribute("Type", type),
                    new XAttribute("Name", ssob.Name),
                    new XAttribute("Schema", ssob.Schema),
                    new XElement("Properties",
                        from Property p in ssob.Properties
                        select new XElement("Property",
                            new XElement("Name", p.Name),
                            new XElement("Value", p.Value))),
                    new XElement("ExtendedProperties",
                        from ExtendedProperty p in ((IExtendedProperties)ssob).ExtendedProperties
                        select new XElement("ExtendedProperty",
                            new XElement("Name", p.Name),
                            new XElement("Value", p.Value))),
                    GetChildDependency(ssob, svr),
                    GetParentDependency(ssob, svr),
                    new XElement("Script",
                        new XCData(GetScript(ssob, svr,version)))));
        }

        /// <summary>
        /// Produces the database summary that GetObjectCollection later reads. Each section's Count
        /// attribute is computed by a separate pass using the same filter as the entries, so it
        /// matches the number of listed items. Users without a login and system tables, views,
        /// functions and procedures are left out.
        /// </summary>
        public XDocument GetDatabaseSummary(Database db)
        {
            // The extended properties section is named ExtendProperties and its entries are named
            // Property, unlike the ExtendedProperty entries used in the per-object documents.
            return new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XProcessingInstruction("xml-stylesheet", "type='text/xsl' href='style/database.xslt'"),
                new XElement("Database",
                    new XAttribute("Id", db.DatabaseGuid.ToString()),
                    new XAttribute("Name", db.Name),
                    new XAttribute("CreateTime", db.CreateDate.ToString()),
                    new XAttribute("Owner", db.Owner),
                    new XElement("Properties",
                        new XAttribute("Count",db.Properties.Count),
                        from Property p in db.Properties
                        select new XElement("Property",
                            new XElement("Name", p.Name),
                            new XElement("Value", p.Value))),
                    new XElement("ExtendProperties",
                        new XAttribute("Count",db.ExtendedProperties.Count),
                        from ExtendedProperty p in db.ExtendedProperties
                        select new XElement("Property",
                            new XElement("Name", p.Name),
                            new XElement("Value", p.Value))),
                    new XElement("FileGroups",
                        new XAttribute("Count",db.FileGroups.Count),
                        new XAttribute("Default",db.DefaultFileGroup),
                        from FileGroup fg in db.FileGroups
                        select new XElement("FileGroup",
                            new XElement("Name",fg.Name),
                            new XElement("FilesCount",fg.Files.Count),
                            new XElement("Files",
                                from DataFile f in fg.Files
                                select new XElement("File",
                                    new XElement("Name",f.Name),
                                    new XElement("FileName",f.FileName))),
                            new XElement("IsDefault",fg.IsDefault),
                            new XElement("IsReadOnly",fg.ReadOnly))),
                    new XElement("LogFiles",
                        new XAttribute("Count",db.LogFiles.Count),
                        from LogFile l in db.LogFiles
                        select new XElement("LogFile",
                            new XElement("Name",l.Name),
                            new XElement("FileName",l.FileName))),
                     new XElement("Users",
                        new XAttribute("Count",db.Users.Cast<User>().Count(u => !string.IsNullOrEmpty(u.Login))),
                        from User u in db.Users
                        where !string.IsNullOrEmpty(u.Login)
                        select new XElement("User",
                            new XElement("Name", u.Name),
                            new XElement("LoginName", u.Login),
                            new XElement("LoginType", u.LoginType))),
                    new XElement("Tables",
                        new XAttribute("Count", db.Tables.Cast<Table>().Count(t => !t.IsSystemObject)),
                        from Table t in db.Tables
                        where !t.IsSystemObject
                        select new XElement("Table",
                            new XElement("Schema", t.Schema),
                            new XElement("Name", t.Name))),
                    new XElement("Views",
                        new XAttribute("Count", db.Views.Cast<View>().Count(v => !v.IsSystemObject)),
                        from View v in db.Views
                        where !v.IsSystemObject
                        select new XElement("View",
                            new XElement("Schema", v.Schema),
                            new XElement("Name", v.Name))),
                    new XElement("Functions",
                        new XAttribute("Count", db.UserDefinedFunctions.Cast<UserDefinedFunction>().Count(f => !f.IsSystemObject)),
                        from UserDefinedFunction f in db.UserDefinedFunctions
                        where !f.IsSystemObject
                        select new XElement("Function",
                            new XElement("Schema", f.Schema),
                            new XElement("Name", f.Name))),
                    new XElement("StoredProcedures",
                        new XAttribute("Count", db.StoredProcedures.Cast<StoredProcedure>().Count(p => !p.IsSystemObject)),
                        from StoredProcedure p in db.StoredProcedures
                        where !p.IsSystemObject
                        select new XElement("StoredProcedure",
                            new XElement("Schema", p.Schema),
                            new XElement("Name", p.Name)))));
        }

        /// <summary>
        /// Copies one section of a summary from GetDatabaseSummary into a flat Items list. The type
        /// argument must name a root child whose entries have Schema and Name children, which holds
        /// for Tables, Views, Functions and StoredProcedures.
        /// </summary>
        public XDocument GetObjectCollection(string type,XDocument databasesummary)
        {
            // If no section has this name, xEleType is null and the Count lookup below throws
            // NullReferenceException.
            XElement xEleType = databasesummary.Root.Element(type);

            // The entry element name is the section name minus its last character, for example
            // StoredProcedures gives StoredProcedure and Functions gives Function. An empty type
            // makes Substring throw, and the Count is copied as text rather than recomputed.
            return new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                new XProcessingInstruction("xml-stylesheet", "type='text/xsl' href='style/objectCollection.xslt'"),
                new XElement("Items",
                    new XAttribute("Type", type),
                    new XAttribute("Count", xEleType.Attribute("Count").Value),
                    from i in xEleType.Elements(type.Substring(0, type.Length - 1))
                    select new XElement("Item",
                        new XElement("Schema", i.Element("Schema").Value),
                        new XElement("Name", i.Element("Name").Value))));
        }
    }
}
