using System;
using System.Collections.Generic;
using System.Linq;
using Brirador.ModuleSources.Databases;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brirador.ModuleSources.Databases.Tests
{
    /// <summary>Jobs L1 to L9, each through the library's own calls.</summary>
    public class JobTests
    {
        [Fact]
        public void L1_ParsesTheSourceDeclaration()
        {
            SourceDefinition definition = SourceDefinition.Parse(Fixture.Block(), Fixture.Module());

            Assert.Equal("Orders", definition.Table);
            Assert.Equal(new[] { "DocKey" }, definition.KeyColumns);
            Assert.Equal("Status", definition.StateColumn);
            Assert.Equal("Open", definition.StateValues["O"]);
            Assert.Equal("Closed", definition.StateValues["C"]);
            Assert.Equal("Area", definition.Headers.Single().Columns.Single().Value);
            Assert.Equal("OrderLines", definition.Children.Single().Table);
            Assert.Equal("Amount", definition.FieldColumns["Amount"]);
        }

        [Fact]
        public void L2_DescribesAndBinds()
        {
            SourceDefinition definition = SourceDefinition.Parse(Fixture.Block(), Fixture.Module());
            ReadPlan describe = PlanBuilder.Describe(SourceBinding.ObjectsOf(definition));
            Assert.Equal(new[] { "Orders", "Customers", "OrderLines" }, describe.Describe.Select(x => x.Name));
            PlanCheck.Check(describe, new SourceCatalog());

            SourceBinding binding = SourceBinding.Bind(definition, Fixture.Module(), Fixture.Catalog());
            Assert.Equal(new KeyValuePair<string, string>("st-open", "Open"), binding.States["O"]);
            Assert.Equal("Area", binding.Headers.Single().Columns.Single().Value.Name);
            Assert.Equal("DocKey", binding.Children.Single().Join.Single().Value.Name);
            Assert.Equal("Region", binding.ColumnForPath("Dynamic.Extension.Region").Name);
        }

        [Fact]
        public void L3_BuildsEveryReadPlan()
        {
            SourceBinding binding = Fixture.Binding();
            SourceCatalog catalog = Fixture.Catalog();
            ChildBinding lines = binding.Children.Single();

            ReadPlan rows = Fixture.Rows(binding, "{ 'Document.DocumentId': 'SO-1' }");
            Assert.Equal(new[] { "DocKey", "DocNo", "DocDate", "Status", "Amount", "Region", "Notes" }, rows.Select);
            ReadPlan one = PlanBuilder.One(binding, "5");
            Assert.Equal(5, one.Parameters.Single().Value.Value);
            ReadPlan summary = PlanBuilder.Summary(binding, null, null, new SummaryRequest { Aggregate = "count", Group = new SummaryField { Path = "LocusState.StateId", Label = "State" } }, out SummaryKeyInfo group, out _);
            Assert.True(group.IsState);
            ReadPlan single = PlanBuilder.ChildrenOfOne(binding, lines, new Dictionary<string, object> { { "DocKey", 5 } });
            ReadPlan page = PlanBuilder.ChildrenOfPage(binding, lines, new List<object[]> { new object[] { 5 }, new object[] { 6 } });
            Assert.Null(PlanBuilder.ChildrenOfOne(binding, lines, new Dictionary<string, object>()));

            foreach (ReadPlan plan in new[] { rows, one, summary, single, page })
            {
                PlanCheck.Check(plan, catalog);
            }

            Assert.Equal(new[] { PlanKind.Rows, PlanKind.One, PlanKind.Summary, PlanKind.Children }, new[] { rows.Kind, one.Kind, summary.Kind, page.Kind });
            Assert.Equal(2, page.Children.Parents.Count);
        }

        [Fact]
        public void L4_PlansAndRequestsCrossTheWire()
        {
            ReadPlan plan = Fixture.Rows(Fixture.Binding(), "{ 'Dynamic.Extension.Amount': { $gte: 100.5 }, 'Document.Date': { $lt: '2024-06-01T00:00:00Z' }, 'Dynamic.Extension.Lines.ItemCode': 'A', 'Dynamic.Extension.Region': { $regex: 'north', $options: 'i' } }");
            JObject written = PlanJson.Write(plan);

            DbReadWire.Request request = DbReadWire.ReadBody(DbReadWire.Body(plan, 30, 100));

            Assert.Equal(30, request.CommandTimeoutSeconds);
            Assert.Equal(100, request.MaxRows);
            Assert.True(JToken.DeepEquals(written, PlanJson.Write(request.Plan)), PlanJson.Write(request.Plan).ToString());
            Assert.Equal(100.5m, request.Plan.Parameters[0].Value.Value);
            Assert.Throws<PlanRefusedException>(() => DbReadWire.ReadBody(new JObject { ["plan"] = written, ["sql"] = "x" }));
        }

        [Fact]
        public void L5_ChecksAPlan()
        {
            ReadPlan plan = Fixture.Rows(Fixture.Binding(), "{ 'LocusState.StateId': 'st-open' }");

            PlanCheck.CheckObjects(plan, name => ObjectAccess.Allowed);
            PlanScope scope = PlanCheck.Check(plan, Fixture.Catalog());

            Assert.Equal("nvarchar", scope.Row("Region").NativeType);
            Assert.Null(scope.Row("Area"));
        }

        [Fact]
        public void L6_RendersSqlServerAndFirebird()
        {
            ReadPlan plan = Fixture.Rows(Fixture.Binding(), "{ 'Dynamic.Extension.Amount': { $gte: 100 }, 'LocusState.StateId': 'st-open' }");
            PlanScope columns = PlanCheck.Check(plan, Fixture.Catalog());

            RenderedRead sqlServer = DatabaseEngines.Dialect("sqlserver").Render(plan, columns);
            RenderedRead firebird = DatabaseEngines.Dialect("firebird").Render(plan, columns);

            Assert.Contains("WHERE ([Amount] >= @p0 AND [Status] = @p1) ORDER BY [DocKey] ASC OFFSET @__offset ROWS", sqlServer.Statements[0].Sql);
            Assert.StartsWith("SELECT COUNT_BIG(*) FROM", sqlServer.Statements[1].Sql);
            Assert.Equal("decimal", sqlServer.Parameters[0].NativeType);
            Assert.Contains("WHERE (\"AMOUNT\" >= CAST(@p0 AS DECIMAL(18,0)) AND \"STATUS\" = CAST(@p1 AS VARCHAR(1) CHARACTER SET UTF8))", firebird.Statements[0].Sql);
            Assert.Equal(new object[] { 100m, "O", 0, 20 }, firebird.Parameters.Select(x => x.Value));
        }

        [Fact]
        public void L7_PacksAnAnswerAndReadsItBack()
        {
            JObject answer;
            using (PackedAnswerWriter writer = new PackedAnswerWriter(10, 4096))
            {
                writer.BeginSet(new[] { new KeyValuePair<string, string>("DocKey", "Int32"), new KeyValuePair<string, string>("DocDate", "DateTime"), new KeyValuePair<string, string>("Amount", "Decimal") });
                writer.WriteRow(new JToken[] { 5, "2024-05-02T09:30:00", "12.50" });
                writer.WriteRow(new JToken[] { 6, null, null });
                answer = writer.Finish();
            }

            List<ResultSetData> sets = DbReadWire.ReadAnswer(answer);

            Assert.Equal(DbReadWire.Encoding, (string)answer["encoding"]);
            Assert.Equal(new object[] { 5, new DateTime(2024, 5, 2, 9, 30, 0), 12.50m }, sets.Single().Rows[0]);
            Assert.Equal(DBNull.Value, sets.Single().Rows[1][1]);
            using (PackedAnswerWriter writer = new PackedAnswerWriter(1, 4096))
            {
                writer.BeginSet(new[] { new KeyValuePair<string, string>("n", "Int32") });
                writer.WriteRow(new JToken[] { 1 });
                Assert.Equal("policy", Assert.Throws<PlanRefusedException>(() => writer.WriteRow(new JToken[] { 2 })).Kind);
            }
        }

        [Fact]
        public void L8_ReadsRowsChildRowsAndCounts()
        {
            SourceBinding binding = Fixture.Binding();
            ResultSetData set = new ResultSetData();
            foreach (string name in new[] { "DocKey", "DocNo", "DocDate", "Status", "Amount", "Region" })
            {
                set.Columns.Add(new ResultColumn(name, typeof(object)));
            }

            set.Rows.Add(new object[] { 5, "SO-5", new DateTime(2024, 5, 2), "C ", 12.5m, "North" });
            ResultSetData lines = new ResultSetData();
            lines.Columns.AddRange(new[] { new ResultColumn("LineKey", typeof(int)), new ResultColumn("DocKey", typeof(int)), new ResultColumn("ItemCode", typeof(string)) });
            lines.Rows.Add(new object[] { 1, 5, "A" });
            ResultSetData count = new ResultSetData();
            count.Columns.Add(new ResultColumn("n", typeof(long)));
            count.Rows.Add(new object[] { 41L });

            SourceRow row = RowReader.Rows(binding, set, null, binding.Children.Single().Join.Select(x => x.Value)).Single();
            KeyValuePair<string, JObject> child = RowReader.ChildRows(binding, binding.Children.Single(), lines).Single();

            Assert.Equal(new object[] { "5", "SO-5", "st-closed", "Closed", 5 }, new object[] { row.Key, row.DocumentId, row.StateId, row.StateName, row.JoinValues["DocKey"] });
            Assert.Equal(new DateTime(2024, 5, 2, 0, 0, 0, DateTimeKind.Utc), row.Date);
            Assert.Equal(12.5m, (decimal)row.Fields["Amount"]);
            Assert.Equal("5", child.Key);
            Assert.Equal("A", (string)child.Value["ItemCode"]);
            Assert.Equal(41L, RowReader.Count(count));
        }

        [Fact]
        public void L9_FoldsAChartSummary()
        {
            SourceBinding binding = Fixture.Binding();
            SummaryRequest request = new SummaryRequest { Aggregate = "sum", Group = new SummaryField { Path = "LocusState.StateId", Label = "State" }, Value = new SummaryField { Path = "Dynamic.Extension.Amount", Label = "Amount" } };
            PlanBuilder.Summary(binding, null, null, request, out SummaryKeyInfo group, out SummaryKeyInfo breakdown);
            ResultSetData set = new ResultSetData();
            set.Columns.AddRange(new[] { new ResultColumn("g", typeof(string)), new ResultColumn("n", typeof(long)), new ResultColumn("v", typeof(decimal)) });
            set.Rows.Add(new object[] { "O", 2L, 300m });
            set.Rows.Add(new object[] { "C", 1L, 50m });
            set.Rows.Add(new object[] { "X", 1L, 5m });

            JObject answer = SummaryFolder.Answer(SummaryFolder.Rows(binding, set, group, breakdown), "sum", group, breakdown);

            Assert.Equal(@"[{""_id"":""st-open"",""value"":300.0,""count"":2},{""_id"":null,""value"":5.0,""count"":1},{""_id"":""st-closed"",""value"":50.0,""count"":1}]",
                answer["value"].ToString(Newtonsoft.Json.Formatting.None));

            // More rows than the cap, all of one group (codes the source does not map): the group keeps every row.
            set.Rows.Clear();
            for (int i = 0; i <= PlanBuilder.SummaryMaxGroups; i++) set.Rows.Add(new object[] { "X" + i, 1L, 1m });
            answer = SummaryFolder.Answer(SummaryFolder.Rows(binding, set, group, breakdown), "sum", group, breakdown);
            Assert.Equal(@"[{""_id"":null,""value"":1001.0,""count"":1001}]", answer["value"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.True((bool)answer["groupsTruncated"]);
        }
    }
}
