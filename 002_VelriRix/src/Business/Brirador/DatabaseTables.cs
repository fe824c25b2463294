/*
 * Turns a database's table names into sections of picker choices and maps the picker's ticks back
 * to table names. Sections drops duplicate names and names that fail normalizing. When the
 * database is SQL Account it gathers the known tables into named groups, and it gives each other
 * table its own choice under a section per schema. Chosen needs ticks in the order Sections
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelriRix.Business.Brirador
{
    // A database's tables as choices for the picker: SQL Account's known tables grouped by what they hold, the rest
    // one choice per table under their schema.
    public static class DatabaseTables
    {
        public static List<Section> Sections(DatabaseRef database, IEnumerable<string> tables)
        {
            // A null list counts as empty, and names that normalize to null are dropped. Names
            // that normalize the same keep only their first spelling, so each table yields at most
            // one choice.
            var distinct = (tables ?? Enumerable.Empty<string>())
                .Where(t => SqlGuard.NormalizeTableName(t) != null)
                .GroupBy(t => SqlGuard.NormalizeTableName(t), StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList();
            var sections = new List<Section>();
            // Holds the normalized names already placed in an SQL Account group, so the schema
            // sections below skip them.
            var grouped = new HashSet<string>(StringComparer.Ordinal);
            // The product test is an exact, case-sensitive match, and with a null database every
            // table goes to the schema sections.
            if (database != null && database.Product == "sqlaccount")
            {
                var present = new HashSet<string>(distinct.Select(t => SqlGuard.NormalizeTableName(t)), StringComparer.Ordinal);
                var groups = new List<TableGroup>();
                foreach (var group in SqlAccountTables.Groups)
                {
                    // A group keeps only the tables this database has, in the group's own order,
                    // and empty groups are skipped.
                    var found = group.Tables.Where(t => present.Contains(SqlGuard.NormalizeTableName(t))).ToArray();
                    if (found.Length == 0) continue;
                    groups.Add(new TableGroup(group.Name, found));
                    foreach (var table in found) grouped.Add(SqlGuard.NormalizeTableName(table));
                }
                if (groups.Count > 0) sections.Add(new Section("SQL Account", groups));
            }
            // Schemas group and sort case-insensitively, so dbo and DBO share a section. On
            // Firebird each schema still gets its own section, all headed Other tables.
            foreach (var schema in distinct.Where(t => !grouped.Contains(SqlGuard.NormalizeTableName(t)))
                                           .GroupBy(t => SchemaOf(t), StringComparer.OrdinalIgnoreCase)
                                           .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                sections.Add(new Section(database != null && database.IsFirebird ? "Other tables" : schema.Key,
                    schema.OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                          .Select(t => new TableGroup(NameOf(database, t), new[] { SharedTables.Display(t) }))
                          .ToList()));
            }
            return sections;
        }

        /// <summary>
        /// Ticks pair by position with the choices flattened section by section, so a count
        /// mismatch throws.
        /// </summary>
        public static List<string> Chosen(IList<Section> sections, IList<bool> ticked)
        {
            var choices = sections.SelectMany(s => s.Choices).ToList();
            if (choices.Count != ticked.Count) throw new ArgumentException("One tick per choice.", "ticked");
            return SharedTables.Chosen(choices, ticked.Select(t => (bool?)t).ToList(), null);
        }

        public static bool IsTicked(TableGroup choice, ICollection<string> shared)
        {
            return SharedTables.IsShared(choice, shared);
        }

        public static string Summary(ICollection<string> readTables, ICollection<string> allTables)
        {
            return SharedTables.Summary(readTables, allTables);
        }

        public static string ChoiceText(DatabaseRef database, TableGroup choice)
        {
            // Schema choices hold one table named by NameOf, so they show just the name. Grouped
            // choices add two spaces and their tables in brackets.
            if (choice.Tables.Count == 1 && string.Equals(NameOf(database, choice.Tables[0]), choice.Name, StringComparison.Ordinal))
                return choice.Name;
            return choice.Name + "  (" + string.Join(", ", choice.Tables.Select(t => Display(database, t))) + ")";
        }

        private static string NameOf(DatabaseRef database, string table)
        {
            var display = Display(database, table);
            // Keeps the text after the first dot, so dbo.ST_ITEM gives ST_ITEM, and a Firebird
            // name already stripped of dbo comes back whole.
            var dot = display.IndexOf('.');
            return dot < 0 ? display : display.Substring(dot + 1);
        }

        // Firebird's tables are shown without the dbo they are named under.
        public static string Display(DatabaseRef database, string table)
        {
            var display = SharedTables.Display(table);
            if (database != null && database.IsFirebird && display.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase))
                return display.Substring(4);
            return display;
        }

        private static string SchemaOf(string table)
        {
            var display = SharedTables.Display(table);
            var dot = display.IndexOf('.');
            // A name with no dot, or one starting with a dot, counts as dbo: Orders gives dbo, and
            // sales.Orders gives sales.
            return dot <= 0 ? "dbo" : display.Substring(0, dot);
        }

        public sealed class Section
        {
            public Section(string heading, List<TableGroup> choices)
            {
                Heading = heading;
                Choices = choices;
            }

            public string Heading { get; private set; }
            public List<TableGroup> Choices { get; private set; }
        }
    }
}
