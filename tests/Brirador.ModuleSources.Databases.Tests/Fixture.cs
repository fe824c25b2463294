using System.Linq;
using Brirador.ModuleSources.Databases;
using Newtonsoft.Json.Linq;

namespace Brirador.ModuleSources.Databases.Tests
{
    /// <summary>An order table with a state column, a customer header and a lines table, as the jobs read it.</summary>
    internal static class Fixture
    {
        public static ModuleShape Module()
        {
            ModuleShape module = new ModuleShape { ModuleId = 7 };
            module.States.Add(new ModuleState("st-open", "Open", true));
            module.States.Add(new ModuleState("st-closed", "Closed"));
            foreach (string name in new[] { "Amount", "Region", "Notes" })
            {
                module.Fields.Add(new ModuleField { FieldName = name });
            }

            ModuleField lines = new ModuleField { FieldName = "Lines", Kind = ModuleFieldKind.Table };
            lines.SubFields.Add(new ModuleField { FieldName = "ItemCode" });
            lines.SubFields.Add(new ModuleField { FieldName = "Qty" });
            module.Fields.Add(lines);
            return module;
        }

        public static JObject Block(string key = "'DocKey'")
        {
            return JObject.Parse(@"{
                engine: 'sqlserver', connection: 'books', object: { table: 'Orders' }, key: " + key + @",
                mapping: [
                    { to: 'documentId', from: 'DocNo' },
                    { to: 'date', from: 'DocDate' },
                    { to: 'state', from: { column: 'Status', values: [ { code: 'O', state: 'Open' }, { code: 'C', state: 'Closed' } ] } } ],
                fields: { Amount: 'Amount', Region: 'Region', Notes: 'Notes' },
                header: { table: 'Customers', join: { CustomerCode: 'Code' }, columns: { Region: 'Area' } },
                tables: { Lines: { table: 'OrderLines', key: 'LineKey', join: { DocKey: 'DocKey' }, fields: { ItemCode: 'ItemCode', Qty: 'Qty' } } } }");
        }

        public static SourceCatalog Catalog()
        {
            SourceCatalog catalog = new SourceCatalog();
            catalog.Add(new ObjectName("dbo", "Orders"), new[]
            {
                SqlServerTypes.Column("DocKey", "int", null, false), SqlServerTypes.Column("DocNo", "nvarchar", 20, false),
                SqlServerTypes.Column("DocDate", "datetime", null, true), SqlServerTypes.Column("Status", "char", 1, true),
                SqlServerTypes.Column("CustomerCode", "nvarchar", 12, true), SqlServerTypes.Column("Amount", "decimal", null, true, 18, 2),
                SqlServerTypes.Column("Notes", "ntext", null, true)
            });
            catalog.Add(new ObjectName("dbo", "Customers"), new[] { SqlServerTypes.Column("Code", "nvarchar", 12, false), SqlServerTypes.Column("Area", "nvarchar", 30, true) });
            catalog.Add(new ObjectName("dbo", "OrderLines"), new[]
            {
                SqlServerTypes.Column("LineKey", "int", null, false), SqlServerTypes.Column("DocKey", "int", null, false),
                SqlServerTypes.Column("ItemCode", "nvarchar", 30, true), SqlServerTypes.Column("Qty", "decimal", null, true, 18, 3)
            });
            return catalog;
        }

        public static SourceBinding Binding(string key = "'DocKey'")
        {
            ModuleShape module = Module();
            return SourceBinding.Bind(SourceDefinition.Parse(Block(key), module), module, Catalog());
        }

        public static ReadPlan Rows(SourceBinding binding, string filter)
        {
            return PlanBuilder.Rows(binding, filter == null ? null : JObject.Parse(filter), null, 0, 20, null, null, binding.Children);
        }

        /// <summary>The plan's filter as SQL Server text, and its parameters' values.</summary>
        public static string Where(ReadPlan plan)
        {
            return SqlServerRenderer.Predicate(plan.Where, plan);
        }

        public static string Values(ReadPlan plan)
        {
            return string.Join("|", plan.Parameters.Select(x => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", x.Value.Value)));
        }
    }
}
