// Stands in for SMO's dependency walker and scripter, reading the in-memory catalog of Smo.cs in
// place of SQL Server. The scripts are written for the reader and never executed.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum DependencyType { Parents, Children }

    public class DependencyTree
    {
        internal DependencyTree(List<ScriptSchemaObjectBase> objects) { Objects = objects; }

        internal List<ScriptSchemaObjectBase> Objects { get; }
    }

    public class DependencyWalker
    {
        private readonly Server server;

        public DependencyWalker(Server server) { this.server = server; }

        /// <summary>
        /// The given objects and, transitively, the objects that they reference (Parents) or the
        /// objects of the server's databases that reference them (Children).
        /// </summary>
        public DependencyTree DiscoverDependencies(SqlSmoObject[] objects, DependencyType type)
        {
            List<ScriptSchemaObjectBase> found = new List<ScriptSchemaObjectBase>();
            List<ScriptSchemaObjectBase> all = server.Databases.SelectMany(d => d.Tables.Concat<ScriptSchemaObjectBase>(d.Views)
                .Concat(d.UserDefinedFunctions).Concat(d.StoredProcedures)).ToList();
            Stack<ScriptSchemaObjectBase> todo = new Stack<ScriptSchemaObjectBase>(objects.Cast<ScriptSchemaObjectBase>());
            while (todo.Count > 0)
            {
                ScriptSchemaObjectBase o = todo.Pop();
                if (found.Contains(o))
                    continue;
                found.Add(o);
                IEnumerable<ScriptSchemaObjectBase> next = type == DependencyType.Parents
                    ? o.References
                    : all.Where(a => a.References.Contains(o));
                foreach (ScriptSchemaObjectBase n in next)
                    todo.Push(n);
            }
            return new DependencyTree(found);
        }

        /// <summary>Each object of the tree once, after the objects that it references; a cycle ends.</summary>
        public List<ScriptSchemaObjectBase> WalkDependencies(DependencyTree tree)
        {
            // Returns the objects themselves in a plain list, where SMO's WalkDependencies returns
            // a DependencyCollection of nodes, each carrying an object's Urn.
            List<ScriptSchemaObjectBase> walk = new List<ScriptSchemaObjectBase>();
            HashSet<ScriptSchemaObjectBase> seen = new HashSet<ScriptSchemaObjectBase>();
            void Visit(ScriptSchemaObjectBase o)
            {
                if (!tree.Objects.Contains(o) || !seen.Add(o))
                    return;
                o.References.ForEach(Visit);
                walk.Add(o);
            }
            tree.Objects.ForEach(Visit);
            return walk;
        }
    }

    public enum SqlServerVersion { Version80, Version90, Version100 }

    public class ScriptingOptions
    {
        public bool ExtendedProperties { get; set; }
        public bool WithDependencies { get; set; }
        public bool IncludeIfNotExists { get; set; }
        public bool IncludeDatabaseContext { get; set; }
        public SqlServerVersion TargetServerVersion { get; set; } = SqlServerVersion.Version100;
    }

    public class Scripter
    {
        private readonly Server server;

        public Scripter(Server server) { this.server = server; }

        public ScriptingOptions Options { get; set; } = new ScriptingOptions();

        /// <summary>One batch a string.</summary>
        public StringCollection Script(SqlSmoObject[] objects)
        {
            DependencyWalker walker = new DependencyWalker(server);
            List<ScriptSchemaObjectBase> list = Options.WithDependencies
                ? walker.WalkDependencies(walker.DiscoverDependencies(objects, DependencyType.Parents))
                : objects.Cast<ScriptSchemaObjectBase>().ToList();
            StringCollection batches = new StringCollection();
            if (Options.IncludeDatabaseContext)
                batches.Add("USE " + Bracket(list[0].Parent.Name));
            foreach (ScriptSchemaObjectBase o in list)
            {
                string name = Bracket(o.Schema) + "." + Bracket(o.Name);
                // A table is scripted from its columns' names, types and nullability alone, and
                // its indexes and triggers are left out. SMO's scripter can also write keys and
                // indexes through options such as DriAll and Indexes, which this stub does not
                // have.
                string text = o is Table t
                    ? $"CREATE TABLE {name}(\n" + string.Join(",\n", t.Columns.Select(c =>
                        $"\t{Bracket(c.Name)} {c.DataType} {(c.Nullable ? "NULL" : "NOT NULL")}")) + "\n)"
                    : o.Text ?? throw new InvalidOperationException($"{name} has no text to script.");
                if (Options.IncludeIfNotExists)
                    text = (Options.TargetServerVersion == SqlServerVersion.Version80
                        ? "IF NOT EXISTS (SELECT * FROM dbo.sysobjects WHERE id = "
                        : "IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = ") + $"OBJECT_ID({Literal(name)}))\n{text}";
                batches.Add(text);
                if (!Options.ExtendedProperties)
                    continue;
                string kind = o switch { Table => "TABLE", View => "VIEW", StoredProcedure => "PROCEDURE", _ => "FUNCTION" };
                string levels = $"@level0type=N'SCHEMA', @level0name={Literal(o.Schema)}, @level1type=N'{kind}', @level1name={Literal(o.Name)}";
                foreach (ExtendedProperty p in o.ExtendedProperties)
                    batches.Add(AddProperty(p, levels));
                if (o is TableViewBase tv)
                    foreach (Column c in tv.Columns)
                        foreach (ExtendedProperty p in c.ExtendedProperties)
                            batches.Add(AddProperty(p, levels + $", @level2type=N'COLUMN', @level2name={Literal(c.Name)}"));
            }
            return batches;
        }

        private static string AddProperty(ExtendedProperty p, string levels)
        {
            return $"EXEC sys.sp_addextendedproperty @name={Literal(p.Name)}, @value={Literal(Convert.ToString(p.Value))}, {levels}";
        }

        private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

        private static string Literal(string value) => "N" + Urn.Quote(value);
    }
}
