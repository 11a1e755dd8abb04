// Stands in for SQL Server Management Objects (SMO) and the SQL Server that it reads, which no
// machine here runs: an in-memory catalog that the caller fills, with only the members that
// DatabaseHelper calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>Names the server that a Server is made from.</summary>
    public class ServerConnection
    {
        public ServerConnection(string serverInstance) { ServerInstance = serverInstance; }

        public string ServerInstance { get; }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public Server(ServerConnection connection) { Name = connection.ServerInstance; }

        public string Name { get; }
        public List<Database> Databases { get; } = new List<Database>();
    }

    public abstract class SqlSmoObject
    {
        public abstract Urn Urn { get; }
        /// <summary>
        /// A list the caller fills, which can be walked or indexed only by position; SMO fills its
        /// property bag from the server and lets it be indexed by name too.
        /// </summary>
        public List<Property> Properties { get; } = new List<Property>();
    }

    public class Database : SqlSmoObject
    {
        public Database(Server parent, string name) { Parent = parent; Name = name; }

        public Server Parent { get; }
        public string Name { get; }
        public Guid DatabaseGuid { get; set; }
        public DateTime CreateDate { get; set; }
        public string Owner { get; set; }
        public List<ExtendedProperty> ExtendedProperties { get; } = new List<ExtendedProperty>();
        public List<FileGroup> FileGroups { get; } = new List<FileGroup>();
        /// <summary>
        /// Derived here from the file groups' IsDefault flags, giving an empty string when none is
        /// set; SMO reads this name from the server.
        /// </summary>
        public string DefaultFileGroup => FileGroups.Find(f => f.IsDefault)?.Name ?? "";
        public List<LogFile> LogFiles { get; } = new List<LogFile>();
        public List<User> Users { get; } = new List<User>();
        /// <summary>
        /// Plain lists, indexed by position only, that keep the order in which objects are added;
        /// SMO's collections can also be indexed by name.
        /// </summary>
        public List<Table> Tables { get; } = new List<Table>();
        public List<View> Views { get; } = new List<View>();
        public List<UserDefinedFunction> UserDefinedFunctions { get; } = new List<UserDefinedFunction>();
        public List<StoredProcedure> StoredProcedures { get; } = new List<StoredProcedure>();

        public override Urn Urn => new Urn($"Server[@Name={Urn.Quote(Parent.Name)}]/Database[@Name={Urn.Quote(Name)}]");
    }

    public interface IExtendedProperties
    {
        List<ExtendedProperty> ExtendedProperties { get; }
    }

    public abstract class ScriptSchemaObjectBase : SqlSmoObject, IExtendedProperties
    {
        public Database Parent { get; set; }
        public string Name { get; set; }
        public string Schema { get; set; } = "dbo";
        public bool IsSystemObject { get; set; }
        public List<ExtendedProperty> ExtendedProperties { get; } = new List<ExtendedProperty>();
        /// <summary>The text that a view, procedure or function was created with.</summary>
        public string Text { get; set; }
        /// <summary>The objects that this one references, as the server's catalog records them.</summary>
        public List<ScriptSchemaObjectBase> References { get; } = new List<ScriptSchemaObjectBase>();

        public override Urn Urn =>
            new Urn($"{Parent.Urn}/{GetType().Name}[@Name={Urn.Quote(Name)} and @Schema={Urn.Quote(Schema)}]");
    }

    public abstract class TableViewBase : ScriptSchemaObjectBase
    {
        public List<Column> Columns { get; } = new List<Column>();
        public List<Index> Indexes { get; } = new List<Index>();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
    }

    public class Table : TableViewBase { }

    public class View : TableViewBase { }

    public class StoredProcedure : ScriptSchemaObjectBase { }

    public class UserDefinedFunction : ScriptSchemaObjectBase { }

    public class Property
    {
        public Property(string name, object value) { Name = name; Value = value; }

        public string Name { get; }
        public object Value { get; }
    }

    public class ExtendedProperty : Property
    {
        public ExtendedProperty(string name, object value) : base(name, value) { }
    }

    public class Column
    {
        public string Name { get; set; }
        /// <summary>The type's text, such as nvarchar(50).</summary>
        public string DataType { get; set; }
        public bool InPrimaryKey { get; set; }
        public bool IsForeignKey { get; set; }
        public bool Nullable { get; set; }
        public List<ExtendedProperty> ExtendedProperties { get; } = new List<ExtendedProperty>();
    }

    public class Index
    {
        public string Name { get; set; }
        public bool IsClustered { get; set; }
    }

    public class Trigger
    {
        public string Name { get; set; }
        public bool Insert { get; set; }
        public bool Delete { get; set; }
        public bool Update { get; set; }
        public bool InsteadOf { get; set; }
    }

    public class FileGroup
    {
        public string Name { get; set; }
        public List<DataFile> Files { get; } = new List<DataFile>();
        public bool IsDefault { get; set; }
        public bool ReadOnly { get; set; }
    }

    public abstract class DatabaseFile
    {
        public string Name { get; set; }
        public string FileName { get; set; }
    }

    public class DataFile : DatabaseFile { }

    public class LogFile : DatabaseFile { }

    public enum LoginType { SqlLogin, WindowsUser, WindowsGroup }

    public class User
    {
        public string Name { get; set; }
        public string Login { get; set; }
        public LoginType LoginType { get; set; }
    }

    /// <summary>
    /// An object's address, such as
    /// Server[@Name='local']/Database[@Name='Shop']/Table[@Name='Order' and @Schema='dbo'].
    /// </summary>
    public class Urn
    {
        public Urn(string value) { Value = value; }

        public string Value { get; }
        public XPathExpression XPathExpression => new XPathExpression(Value);
        /// <summary>The last level's name, such as Table.</summary>
        public string Type => XPathExpression.Levels[^1].Groups[1].Value;

        public static bool operator ==(Urn a, Urn b) => a?.Value == b?.Value;
        public static bool operator !=(Urn a, Urn b) => !(a == b);
        public override bool Equals(object obj) => obj is Urn u && u.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;

        internal static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
    }

    public class XPathExpression
    {
        private const string quoted = "'((?:[^']|'')*)'";
        private static readonly Regex level = new Regex(@"(\w+)\[((?:" + quoted + @"|[^\]'])*)\]");
        private readonly string text;

        public XPathExpression(string text) { this.text = text; }

        internal MatchCollection Levels => level.Matches(text);

        /// <summary>The attribute of the level of that type, or null.</summary>
        public string GetAttribute(string attribute, string type)
        {
            foreach (Match m in Levels)
            {
                Match a = Regex.Match(m.Groups[2].Value, "@" + attribute + "=" + quoted);
                if (m.Groups[1].Value == type && a.Success)
                    return a.Groups[1].Value.Replace("''", "'");
            }
            return null;
        }
    }
}
