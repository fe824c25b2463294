using System.Collections.Generic;
using System.Linq;
using Brirador.ModuleSources.Databases;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brirador.ModuleSources.Databases.Tests
{
    /// <summary>The rules the jobs rest on: the filter's operators and refusals, states, child tables, and the plan check.</summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("{ 'Document.DocumentId': 'SO-1' }", "[DocNo] = @p0", "SO-1")]
        [InlineData("{ 'Dynamic.Extension.Amount': { $gt: 5, $lte: 10.5 } }", "([Amount] > @p0 AND [Amount] <= @p1)", "5|10.5")]
        [InlineData("{ 'Document.DocumentId': { $ne: 'SO-1' } }", "NOT (([DocNo] IS NOT NULL AND [DocNo] = @p0))", "SO-1")]
        [InlineData("{ 'Document.DocumentId': { $eq: null } }", "[DocNo] IS NULL", "")]
        [InlineData("{ 'Document.DocumentId': { $ne: null } }", "[DocNo] IS NOT NULL", "")]
        [InlineData("{ 'Dynamic.Extension.Amount': { $gte: null } }", "[Amount] IS NULL", "")]
        [InlineData("{ 'Document.DocumentId': { $in: ['a', 'b'] } }", "[DocNo] IN (@p0, @p1)", "a|b")]
        [InlineData("{ 'Document.DocumentId': { $in: ['a', null] } }", "([DocNo] IS NULL OR [DocNo] = @p0)", "a")]
        [InlineData("{ 'Document.DocumentId': { $nin: ['a', 'b'] } }", "([DocNo] IS NULL OR [DocNo] NOT IN (@p0, @p1))", "a|b")]
        [InlineData("{ 'Document.DocumentId': { $nin: ['a', null] } }", "([DocNo] IS NOT NULL AND NOT (([DocNo] IS NULL OR [DocNo] = @p0)))", "a")]
        [InlineData("{ 'Dynamic.Extension.Region': { $regex: '^No_r.*th', $options: 'i' } }", "UPPER([Region]) LIKE UPPER(@p0) ESCAPE '\\'", "No\\_r%th%")]
        [InlineData("{ 'Dynamic.Extension.Region': { $regex: '50\\\\%.$' } }", "[Region] LIKE @p0 ESCAPE '\\'", "%50\\%_")]
        [InlineData("{ 'Dynamic.Extension.Notes': { $not: { $regex: 'x' } } }", "NOT (([Notes] IS NOT NULL AND [Notes] LIKE @p0 ESCAPE '\\'))", "%x%")]
        [InlineData("{ 'Dynamic.Extension.Amount': { $exists: true } }", "[Amount] IS NOT NULL", "")]
        [InlineData("{ 'Dynamic.Extension.Amount': { $not: { $gt: 5 } } }", "NOT (([Amount] IS NOT NULL AND [Amount] > @p0))", "5")]
        [InlineData("{ $or: [ { 'Document.DocumentId': 'a' }, { 'Dynamic.Extension.Amount': 1 } ] }", "([DocNo] = @p0 OR [Amount] = @p1)", "a|1")]
        [InlineData("{ 'Document.Date': { $gte: '2024-05-01T00:00:00Z' } }", "[DocDate] >= @p0", "05/01/2024 00:00:00")]
        [InlineData("{ '_id': '5' }", "[DocKey] = @p0", "5")]
        [InlineData("{ 'Dynamic.Extension.Amount': 'abc' }", "1=0", "")]
        [InlineData("{ 'Dynamic.Extension.Amount': { $ne: 'abc' } }", "1=1", "")]
        [InlineData("{ 'Dynamic.Extension.Unmapped': null, 'Audit.CreatedBy': { $exists: false } }", "1=1", "")]
        [InlineData("{ 'Dynamic.Extension.Unmapped': 5, 'Document.DocumentId': 'a' }", "1=0", "")]
        public void Operators(string filter, string sql, string values)
        {
            ReadPlan plan = Fixture.Rows(Fixture.Binding(), filter);

            PlanCheck.Check(plan, Fixture.Catalog());
            Assert.Equal(sql, Fixture.Where(plan));
            Assert.Equal(values, Fixture.Values(plan));
        }

        [Theory]
        [InlineData("{ 'LocusState.StateId': 'st-open' }", "[Status] = @p0", "O")]
        [InlineData("{ 'LocusState.Name': { $in: ['Open', 'Closed'] } }", "[Status] IN (@p0, @p1)", "O|C")]
        [InlineData("{ 'LocusState.StateId': { $ne: 'st-open' } }", "([Status] IS NULL OR [Status] NOT IN (@p0))", "O")]
        [InlineData("{ 'LocusState.StateId': null }", "([Status] IS NULL OR [Status] NOT IN (@p0, @p1))", "O|C")]
        [InlineData("{ 'LocusState.StateId': { $regex: '^st-' } }", "[Status] IN (@p0, @p1)", "O|C")]
        [InlineData("{ 'LocusState.StateId': 'st-gone' }", "1=0", "")]
        public void StateIdsAreMappedToCodes(string filter, string sql, string values)
        {
            ReadPlan plan = Fixture.Rows(Fixture.Binding(), filter);

            PlanCheck.Check(plan, Fixture.Catalog());
            Assert.Equal(sql, Fixture.Where(plan));
            Assert.Equal(values, Fixture.Values(plan));
        }

        [Fact]
        public void AStateWithoutAColumnIsTheInitialOne()
        {
            JObject block = Fixture.Block();
            block["mapping"] = new JArray(block["mapping"].Take(2));
            SourceBinding binding = SourceBinding.Bind(SourceDefinition.Parse(block, Fixture.Module()), Fixture.Module(), Fixture.Catalog());

            Assert.Same(ConstPredicate.True, Fixture.Rows(binding, "{ 'LocusState.StateId': 'st-open' }").Where);
            Assert.Same(ConstPredicate.False, Fixture.Rows(binding, "{ 'LocusState.Name': 'Closed' }").Where);
        }

        [Fact]
        public void AChildTableConditionIsAnExists()
        {
            ReadPlan plan = Fixture.Rows(Fixture.Binding(), "{ 'Dynamic.Extension.Lines.ItemCode': { $regex: '^AB' }, 'Dynamic.Extension.Lines.Qty': { $ne: 0 } }");
            PlanScope columns = PlanCheck.Check(plan, Fixture.Catalog());

            Assert.Equal("OrderLines", plan.Tables.Single().Object.Name);
            Assert.Equal(new[] { "table:0", "table:0" }, plan.Parameters.Select(x => x.Scope));
            Assert.Equal("(EXISTS (SELECT 1 FROM [dbo].[OrderLines] AS [r] WHERE [r].[DocKey] = [src].[DocKey] AND [ItemCode] LIKE @p0 ESCAPE '\\')"
                + " AND NOT (EXISTS (SELECT 1 FROM [dbo].[OrderLines] AS [r] WHERE [r].[DocKey] = [src].[DocKey] AND [Qty] = @p1)))", Fixture.Where(plan));
            Assert.Contains("EXISTS (SELECT 1 FROM \"ORDERLINES\" \"R\" WHERE \"R\".\"DOCKEY\" = \"SRC\".\"DOCKEY\" AND \"ITEMCODE\" LIKE CAST(@p0 AS VARCHAR(3) CHARACTER SET UTF8) ESCAPE '\\')",
                FirebirdDialect.Instance.Render(plan, columns).Sql);
            Assert.Equal("decimal", SqlServerDialect.Instance.Render(plan, columns).Parameters[1].NativeType);
        }

        [Theory]
        [InlineData("{ 'Document.DocumentId': { $size: 2 } }", "Document.DocumentId", "$size")]
        [InlineData("{ $nor: [ { 'Document.DocumentId': 'a' } ] }", null, "$nor")]
        [InlineData("{ $or: [] }", null, "$or")]
        [InlineData("{ 'Document.DocumentId': { $regex: 'a+' } }", "Document.DocumentId", "$regex")]
        [InlineData("{ 'Document.DocumentId': { $regex: '[ab]' } }", "Document.DocumentId", "$regex")]
        [InlineData("{ 'Document.DocumentId': { $regex: 'a', $options: 'm' } }", "Document.DocumentId", "$options")]
        [InlineData("{ 'Dynamic.Extension.Amount': { $regex: '1' } }", "Dynamic.Extension.Amount", "$regex")]
        [InlineData("{ 'Document.DocumentId': { a: 1 } }", "Document.DocumentId", "$eq")]
        [InlineData("{ 'Document.DocumentId': { $in: 'a' } }", "Document.DocumentId", "$in")]
        [InlineData("{ 'Document.DocumentId': { $exists: 1 } }", "Document.DocumentId", "$exists")]
        [InlineData("{ 'Dynamic.Extension.Notes': 'x' }", "Dynamic.Extension.Notes", "$eq")]
        [InlineData("{ 'Dynamic.Extension.Lines': { $elemMatch: { Qty: 1 } } }", "Dynamic.Extension.Lines", "$elemMatch")]
        [InlineData("{ 'Dynamic.Extension.Lines.ItemCode': null }", "Dynamic.Extension.Lines.ItemCode", "$eq")]
        [InlineData("{ 'Dynamic.Extension.Lines.Colour': 'red' }", "Dynamic.Extension.Lines.Colour", "$eq")]
        [InlineData("{ 'LocusState.StateId': { $all: ['st-open'] } }", "LocusState.StateId", "$all")]
        public void UnsupportedFiltersAreRefused(string filter, string path, string op)
        {
            DatabaseSourceUnsupportedFilterException refused = Assert.Throws<DatabaseSourceUnsupportedFilterException>(() => Fixture.Rows(Fixture.Binding(), filter));

            Assert.Equal(path, refused.Path);
            Assert.Equal(op, refused.Operator);
        }

        [Fact]
        public void AnIdThatDoesNotSplitMatchesNothing()
        {
            SourceBinding binding = Fixture.Binding("['DocKey', 'DocNo']");

            Assert.Same(ConstPredicate.False, new PredicateBuilder(binding, new ReadPlan()).Build(JObject.Parse("{ _id: '5' }")));
            Assert.Null(PlanBuilder.One(binding, "5"));
            Assert.Null(PlanBuilder.One(binding, "x|SO-1"));
            ReadPlan one = PlanBuilder.One(binding, "5|SO\\|1");
            PlanCheck.Check(one, Fixture.Catalog());
            Assert.Equal("([DocKey] = @p0 AND [DocNo] = @p1)", Fixture.Where(one));
            Assert.Equal("5|SO|1", Fixture.Values(one));
            Assert.Equal("(NOT (([DocKey] = @p0 AND [DocNo] = @p1)) AND ([DocKey] = @p2 AND [DocNo] = @p3))",
                Fixture.Where(Fixture.Rows(binding, "{ _id: { $nin: ['1|a', 'bad'], $in: ['2|b'] } }")));
        }

        [Theory]
        [InlineData("select", "The row has no column Nope.")]
        [InlineData("scope", "Parameter @p0 is typed in another scope.")]
        [InlineData("type", "Parameter @p0 is not a value of column DocKey's type.")]
        [InlineData("like", "LIKE is for text columns.")]
        [InlineData("and", "An AND holds two conditions or more.")]
        [InlineData("take", "A page takes 1 to 5000 rows from an offset of 0 or more.")]
        [InlineData("order", "A page needs an order.")]
        [InlineData("exists", "An EXISTS names no table of the plan.")]
        [InlineData("largeText", "Column Notes is ntext, which cannot compare.")]
        [InlineData("name", "A parameter is named @p0, @j0, … once each.")]
        public void PlanCheckRefuses(string fault, string message)
        {
            ReadPlan plan = Fixture.Rows(Fixture.Binding(), "{ _id: '5' }");
            PlanParameter parameter = plan.Parameters[0];
            switch (fault)
            {
                case "select": plan.Select.Add("Nope"); break;
                case "scope":
                    parameter.Scope = "table:0";
                    plan.Tables.Add(new PlanTable { Object = new ObjectName("dbo", "Orders") });
                    plan.Tables[0].Join.Add(new KeyValuePair<string, string>("DocKey", "DocKey"));
                    break;
                case "type": parameter.Value = new PlanValue(CanonicalType.Text, "5"); break;
                case "like": plan.Where = new LikePredicate("DocKey", "@p0"); break;
                case "and": plan.Where = new AndPredicate(new[] { plan.Where }); break;
                case "take": plan.Take = 0; break;
                case "order": plan.OrderBy.Clear(); break;
                case "exists": plan.Where = new ExistsPredicate(0, null); break;
                case "largeText": plan.Where = new NullOrNotInPredicate("Notes", new[] { "@p0" }); break;
                case "name": parameter.Name = "@x0"; break;
            }

            PlanRefusedException refused = Assert.Throws<PlanRefusedException>(() => PlanCheck.Check(plan, Fixture.Catalog()));

            Assert.Equal("validation", refused.Kind);
            Assert.Equal(message, refused.Message);
        }

        [Theory]
        [InlineData(ObjectAccess.NotSetUp, "policy")]
        [InlineData(ObjectAccess.NotShared, "notShared")]
        public void PlanCheckRefusesObjectsNotShared(ObjectAccess access, string kind)
        {
            ReadPlan plan = Fixture.Rows(Fixture.Binding(), null);

            Assert.Equal(kind, Assert.Throws<PlanRefusedException>(() => PlanCheck.CheckObjects(plan, name => name.Name == "Customers" ? access : ObjectAccess.Allowed)).Kind);
            Assert.Equal("validation", Assert.Throws<PlanRefusedException>(() => PlanCheck.CheckObjects(new ReadPlan(), name => ObjectAccess.Allowed)).Kind);
        }
    }
}
