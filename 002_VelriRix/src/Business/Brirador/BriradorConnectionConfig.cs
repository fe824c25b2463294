using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using VelriRix.Business.AutoCount;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// One connection a workspace serves and what it may do: read an AutoCount book's SQL
    /// (source.query) on its allowlisted tables, write documents (erp.command), run reports
    /// (erp.report), or read a joined database (db.read). Tables are held in canonical
    /// [schema].[name] form.
    /// </summary>
    public sealed class BriradorConnectionConfig
    {
        /// <summary>The fields an AutoCount side carries.</summary>
        public static readonly string[] AutoCountFields = { "server", "database", "dbUsername", "dbPassword", "user", "password" };

        /// <summary>The AutoCount fields a Book's login may give locally.</summary>
        public static readonly string[] AutoCountLoginFields = { "dbUsername", "dbPassword", "user", "password" };

        public BriradorConnectionConfig()
        {
            WritesAllowedHere = true;
            Tables = new HashSet<string>(StringComparer.Ordinal);
            RequestedTables = new HashSet<string>(StringComparer.Ordinal);
            NotShared = new HashSet<string>(StringComparer.Ordinal);
            TableNames = new Dictionary<string, string>(StringComparer.Ordinal);
            Documents = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            ReportRecipes = new Dictionary<string, ReportDefinition>(StringComparer.Ordinal);
            Reports = new HashSet<string>(StringComparer.Ordinal);
        }

        public string Name { get; set; }
        public string SqlConnectionString { get; set; }
        public string DatabaseName { get; set; }
        public JObject AutoCount { get; set; }

        /// <summary>The joined database a database connection reads; null otherwise.</summary>
        public DatabaseRef Database { get; set; }
        public string DatabaseConnectionString { get; set; }
        public string DatabaseProblem { get; set; }

        /// <summary>A database connection that names no tables may read any table its database shares.</summary>
        public bool AnyTableSetUp { get; set; }

        /// <summary>This PC's own switch for writing; true unless the workspace turns it off.</summary>
        public bool WritesAllowedHere { get; set; }

        /// <summary>The allowlist, shared tables only.</summary>
        public HashSet<string> Tables { get; private set; }

        /// <summary>The tables a database connection asks for.</summary>
        public HashSet<string> RequestedTables { get; private set; }

        /// <summary>Allowlisted tables the owner has not shared on this PC.</summary>
        public HashSet<string> NotShared { get; private set; }

        /// <summary>Canonical name to the name as it was given.</summary>
        public Dictionary<string, string> TableNames { get; private set; }

        /// <summary>Document type to the operations allowed on it.</summary>
        public Dictionary<string, HashSet<string>> Documents { get; private set; }

        public Dictionary<string, ReportDefinition> ReportRecipes { get; private set; }

        /// <summary>The reports this connection may run.</summary>
        public HashSet<string> Reports { get; private set; }

        public bool IsDatabase { get { return Database != null; } }

        public bool SupportsSourceQuery { get { return !IsDatabase && SqlConnectionString != null; } }

        public bool SupportsErpCommand { get { return !IsDatabase && AutoCount != null && WritesAllowedHere; } }

        /// <summary>The command kinds this connection announces.</summary>
        public List<string> Kinds
        {
            get
            {
                var kinds = new List<string>();
                if (IsDatabase)
                {
                    kinds.Add("db.read");
                    return kinds;
                }
                if (SupportsSourceQuery) kinds.Add("source.query");
                if (SupportsErpCommand) kinds.Add("erp.command");
                if (Reports.Count > 0) kinds.Add("erp.report");
                return kinds;
            }
        }

        /// <summary>Keeps only the tables in <paramref name="shared"/> (null: all are shared); returns the names of the others.</summary>
        public List<string> ShareOnly(HashSet<string> shared)
        {
            if (shared == null) return new List<string>();
            var unshared = Tables.Where(t => !shared.Contains(t)).ToList();
            foreach (var table in unshared)
            {
                Tables.Remove(table);
                NotShared.Add(table);
            }
            return unshared.Select(NameOf).ToList();
        }

        public bool IsNotShared(string canonical)
        {
            return canonical != null && NotShared.Contains(canonical);
        }

        /// <summary>A table's name for people: as it was given, else its canonical name without brackets.</summary>
        public string NameOf(string canonical)
        {
            string name;
            return TableNames.TryGetValue(canonical, out name) ? name : SharedTables.Display(canonical);
        }

        /// <summary>A built-in report, or a recipe this connection was given.</summary>
        public ReportDefinition FindReport(string name)
        {
            ReportDefinition recipe;
            return AutoCountReports.Find(name) ?? (name != null && ReportRecipes.TryGetValue(name, out recipe) ? recipe : null);
        }

        public IEnumerable<ReportDefinition> ReportDefinitions()
        {
            return AutoCountReports.All.Concat(ReportRecipes.Values.Where(x => AutoCountReports.Find(x.Key) == null));
        }

        public bool IsReportAllowed(string name)
        {
            return name != null && Reports.Contains(name) && FindReport(name) != null;
        }

        public bool IsOperationAllowed(string type, string operation)
        {
            HashSet<string> operations;
            return type != null && Documents.TryGetValue(type, out operations) && operations.Contains(operation);
        }
    }
}
