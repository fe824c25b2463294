using System;
using System.Collections.Generic;
using System.Linq;
using Brirador.ModuleSources.Databases;
using Newtonsoft.Json.Linq;

// The library's round trip: a module's source declaration, bound to a catalogue, read as a page of rows
// filtered on a field and a state, rendered for both engines, and an answer packed and read back as rows.
internal static class Program
{
    private static void Main()
    {
        ModuleShape module = new ModuleShape { ModuleId = 7 };
        module.States.Add(new ModuleState("st-open", "Open", true));
        module.States.Add(new ModuleState("st-closed", "Closed"));
        module.Fields.Add(new ModuleField { FieldName = "Amount" });
        module.Fields.Add(new ModuleField { FieldName = "Region" });
        ModuleField lines = new ModuleField { FieldName = "Lines", Kind = ModuleFieldKind.Table };
        lines.SubFields.Add(new ModuleField { FieldName = "ItemCode" });
        lines.SubFields.Add(new ModuleField { FieldName = "Qty" });
        module.Fields.Add(lines);

        JObject block = JObject.Parse(@"{
            engine: 'sqlserver', connection: 'books', object: { table: 'Orders' }, key: 'DocKey',
            mapping: [
                { to: 'documentId', from: 'DocNo' },
                { to: 'date', from: 'DocDate' },
                { to: 'state', from: { column: 'Status', values: [ { code: 'O', state: 'Open' }, { code: 'C', state: 'Closed' } ] } } ],
            fields: { Amount: 'Amount', Region: 'Region' },
            header: { table: 'Customers', join: { CustomerCode: 'Code' }, columns: { Region: 'Area' } },
            tables: { Lines: { table: 'OrderLines', key: 'LineKey', join: { DocKey: 'DocKey' }, fields: { ItemCode: 'ItemCode', Qty: 'Qty' } } } }");
        SourceDefinition definition = SourceDefinition.Parse(block, module);

        SourceCatalog catalog = new SourceCatalog();
        catalog.Add(new ObjectName("dbo", "Orders"), new[]
        {
            SqlServerTypes.Column("DocKey", "int", null, false), SqlServerTypes.Column("DocNo", "nvarchar", 20, false),
            SqlServerTypes.Column("DocDate", "datetime", null, true), SqlServerTypes.Column("Status", "char", 1, true),
            SqlServerTypes.Column("CustomerCode", "nvarchar", 12, true), SqlServerTypes.Column("Amount", "decimal", null, true, 18, 2)
        });
        catalog.Add(new ObjectName("dbo", "Customers"), new[] { SqlServerTypes.Column("Code", "nvarchar", 12, false), SqlServerTypes.Column("Area", "nvarchar", 30, true) });
        catalog.Add(new ObjectName("dbo", "OrderLines"), new[]
        {
            SqlServerTypes.Column("LineKey", "int", null, false), SqlServerTypes.Column("DocKey", "int", null, false),
            SqlServerTypes.Column("ItemCode", "nvarchar", 30, true), SqlServerTypes.Column("Qty", "decimal", null, true, 18, 3)
        });
        SourceBinding binding = SourceBinding.Bind(definition, module, catalog);

        JObject filters = JObject.Parse("{ 'Dynamic.Extension.Amount': { $gte: 100 }, 'LocusState.StateId': 'st-open' }");
        ReadPlan plan = PlanBuilder.Rows(binding, filters, null, 0, 20, null, null, binding.Children);
        PlanScope columns = PlanCheck.Check(plan, catalog);
        foreach (string engine in new[] { DatabaseEngines.SqlServer, DatabaseEngines.Firebird })
        {
            RenderedRead rendered = DatabaseEngines.Dialect(engine).Render(plan, columns);
            Console.WriteLine("-- " + DatabaseEngines.DisplayName(engine));
            Console.WriteLine(rendered.Sql);
            Console.WriteLine("   " + string.Join(", ", rendered.Parameters.Select(x => x.Name + " = " + x.Value)));
        }

        // The connector's answer: the page, then the count.
        JObject answer;
        using (PackedAnswerWriter writer = new PackedAnswerWriter(100, DbReadWire.MaxBytes))
        {
            writer.BeginSet(plan.Select.Select(x => new KeyValuePair<string, string>(x, typeOf(columns.Row(x)))));
            writer.WriteRow(new JToken[] { 1, "SO-0001", "2024-05-02T09:30:00", "O", 120.50m, "North" });
            writer.WriteRow(new JToken[] { 2, "SO-0002", "2024-05-03T14:00:00", "O", 980m, null });
            writer.BeginSet(new[] { new KeyValuePair<string, string>("n", "Int64") });
            writer.WriteRow(new JToken[] { 2 });
            answer = writer.Finish();
        }

        List<ResultSetData> sets = DbReadWire.ReadAnswer(answer);
        Console.WriteLine("-- rows (" + RowReader.Count(sets[1]) + " in all)");
        foreach (SourceRow row in RowReader.Rows(binding, sets[0], null, binding.Children.SelectMany(x => x.Join).Select(x => x.Value)))
        {
            Console.WriteLine(row.Key + "  " + row.DocumentId + "  " + row.Date?.ToString("yyyy-MM-dd HH:mm") + "  " + row.StateName + "  " + row.Fields.ToString(Newtonsoft.Json.Formatting.None));
        }
    }

    private static string typeOf(SourceColumn column)
    {
        return column.IsInteger ? "Int32" : column.IsExactNumeric ? "Decimal" : column.IsNaiveDateTime ? "DateTime" : "String";
    }
}
