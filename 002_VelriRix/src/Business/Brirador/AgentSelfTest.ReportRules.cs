/*
 * Self-test checks for report requests and report recipes. A connection built from synthetic
 * AutoCount settings allowlists reports, and JSON request bodies go through
 * ErpReportHandler.Validate. Each body must either yield the expected parameters or be refused
 * through Runner.Throws with the refusal kind "policy" or "validation". A second connection is
 * filled from SampleRecipes, so data reports that return rows are checked beside the compiled-in
 * PDF report. Then the stockCard sample is changed one property at a time and passed to
 * ReportDefinition.ParseRecipe, and the run ends by handing the same runner to
 * ReportRecipeGuardChecks.
 */
using System;
using System.Linq;
using VelriRix.Business.AutoCount;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador;

public static partial class AgentSelfTest
{
private static void ReportRuleChecks(Runner r)
{
// This connection allowlists only debtorStatement and has no recipes, so any other report name
// sent to it must be refused as policy.
var connection = new BriradorConnectionConfig { Name = "autocount", AutoCount = SyntheticAutoCount() };
connection.Reports.Add("debtorStatement");
// The body is parsed before Validate is called. A malformed JSON literal here would therefore
// throw outside the Throws check instead of being counted as a refusal.
Func<string, JObject> report = (json) => JObject.Parse(json);
// Each refusal is labelled "report refuses: " plus the case name, and the second argument is the
// kind of refusal expected.
Action<string, string, JObject> refused = (name, kind, body) => r.Throws("report refuses: " + name, kind, () => ErpReportHandler.Validate(connection, body));

// Validate trims the debtor code, and with fromDate omitted it takes the first day of toDate's
// month. For example, toDate 2026-09-30 gives fromDate 2026-09-01, and statementType falls back to
// "default".
r.Check("report allows a statement and defaults fromDate to the month's first day", () =>
{
var p = ErpReportHandler.Validate(connection, report(
    "{\"report\":\"debtorStatement\",\"debtorCode\":\" 300-A001 \",\"toDate\":\"2026-09-30\"}"));
return p.DebtorCode == "300-A001" && p.FromDate == new DateTime(2026, 9, 1)
    && p.ToDate == new DateTime(2026, 9, 30) && p.StatementType == "default";
});
r.Check("report allows an explicit period and statement type", () =>
{
var p = ErpReportHandler.Validate(connection, report(
    "{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\",\"fromDate\":\"2026-04-01\",\"toDate\":\"2026-09-30\",\"statementType\":\"balanceBF\"}"));
return p.FromDate == new DateTime(2026, 4, 1) && p.StatementType == "balanceBF";
});
// A connection with an empty Reports list must not advertise the erp.report kind, while one with
// debtorStatement allowlisted must.
r.Check("report kind is advertised only with an allowlisted report", () =>
    connection.Kinds.Contains("erp.report")
    && !new BriradorConnectionConfig { Name = "x", AutoCount = SyntheticAutoCount() }.Kinds.Contains("erp.report"));
// An unknown report name is a policy refusal, whereas bad or missing fields on a known report are
// validation refusals.
refused("an unknown report", "policy",
    report("{\"report\":\"glListing\",\"debtorCode\":\"300-A001\",\"toDate\":\"2026-09-30\"}"));
refused("without a debtor code", "validation",
    report("{\"report\":\"debtorStatement\",\"toDate\":\"2026-09-30\"}"));
// The doubled backslash in the C# literal becomes the JSON escape \n, so the parsed debtor code
// holds a real line break.
refused("a debtor code with a line break", "validation",
    report("{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\\nX\",\"toDate\":\"2026-09-30\"}"));
refused("without toDate", "validation",
    report("{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\"}"));
refused("a toDate that is not yyyy-MM-dd", "validation",
    report("{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\",\"toDate\":\"30/09/2026\"}"));
refused("fromDate after toDate", "validation",
    report("{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\",\"fromDate\":\"2026-10-01\",\"toDate\":\"2026-09-30\"}"));
refused("an unknown statement type", "validation",
    report("{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\",\"toDate\":\"2026-09-30\",\"statementType\":\"everything\"}"));
// A fresh connection with nothing allowlisted must refuse even the compiled debtorStatement
// report.
r.Throws("report refuses: a connection without the report allowlisted", "policy", () =>
{
var none = new BriradorConnectionConfig { Name = "x", AutoCount = SyntheticAutoCount() };
ErpReportHandler.Validate(none, report(
    "{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\",\"toDate\":\"2026-09-30\"}"));
});
// stockCard has no recipe on this connection, so it is refused as policy rather than validated.
refused("a stock card the connection does not allow", "policy",
    report("{\"report\":\"stockCard\",\"itemCode\":\"CELCOM30\",\"toDate\":\"2026-09-30\"}"));

// Every sample recipe is parsed, stored under its own name and allowlisted. The parse error text
// is ignored here because the samples are checked separately further down.
var stock = new BriradorConnectionConfig { Name = "autocount", AutoCount = SyntheticAutoCount() };
foreach (JProperty p in SampleRecipes().Properties())
{
    string recipeError;
    stock.ReportRecipes[p.Name] = ReportDefinition.ParseRecipe(p.Name, p.Value, out recipeError);
    stock.Reports.Add(p.Name);
}
Action<string, string, JObject> refusedStock = (name, kind, body) =>
    r.Throws("report refuses: " + name, kind, () => ErpReportHandler.Validate(stock, body));
// itemCode is trimmed just like the debtor code. The debtor-statement fields stay null on a data
// report.
r.Check("report allows a stock card of one item at one location", () =>
{
    var p = ErpReportHandler.Validate(stock, report(
        "{\"report\":\"stockCard\",\"itemCode\":\" CELCOM30 \",\"location\":\"HQ\",\"fromDate\":\"2026-01-01\",\"toDate\":\"2026-09-30\"}"));
    return p.Input("itemCode") == "CELCOM30" && p.Input("location") == "HQ"
        && p.FromDate == new DateTime(2026, 1, 1) && p.ToDate == new DateTime(2026, 9, 30)
        && p.DebtorCode == null && p.StatementType == null;
});
// Both inputs are optional, so leaving them out gives an empty Inputs map instead of a refusal.
r.Check("report allows a stock card of every item at every location, as AutoCount's own", () =>
{
    var p = ErpReportHandler.Validate(stock, report(
        "{\"report\":\"stockCard\",\"fromDate\":\"2026-01-01\",\"toDate\":\"2026-09-30\"}"));
    return p.Inputs.Count == 0 && p.FromDate == new DateTime(2026, 1, 1);
});
r.Check("report allows an item profit margin of every item or of one", () =>
    ErpReportHandler.Validate(stock, report(
        "{\"report\":\"itemProfitMargin\",\"fromDate\":\"2026-01-01\",\"toDate\":\"2026-09-30\"}")).Inputs.Count == 0
    && ErpReportHandler.Validate(stock, report(
        "{\"report\":\"itemProfitMargin\",\"itemCode\":\"CELCOM30\",\"fromDate\":\"2026-01-01\",\"toDate\":\"2026-09-30\"}"))
            .Input("itemCode") == "CELCOM30");
// location is accepted on stockCard but not on itemProfitMargin, so it is dropped silently here
// instead of causing a refusal.
r.Check("report ignores what the report does not take (a location on a profit margin)", () =>
    !ErpReportHandler.Validate(stock, report(
        "{\"report\":\"itemProfitMargin\",\"location\":\"HQ\",\"fromDate\":\"2026-01-01\",\"toDate\":\"2026-09-30\"}")).Inputs.ContainsKey("location"));

// The compiled catalog must match KnownReports exactly and hold only PDF reports without recipes.
// stockCard must come from the recipes alone. The probe check below also expects four definitions,
// debtorStatement among them.
r.Check("report catalog: only the PDF report is compiled in; a data report comes as a recipe", () =>
{
if (ErpReportHandler.KnownReports.SetEquals(AutoCountReports.All.Select(x => x.Key))
    && AutoCountReports.All.All(x => x.Output == "pdf" && x.Recipe == null)
    && AutoCountReports.Find("stockCard") == null
    && stock.ReportDefinitions().Count() == 4 && stock.IsReportAllowed("stockCard")
    && stock.IsReportAllowed("itemProfitMargin"))
    return true;
return false;
});
// Comparing Distinct().Count() with Length rejects a table that repeats a column name, and the
// Length check rejects an empty one.
r.Check("report recipes: each data report declares tables with columns and a recipe; a PDF report none", () =>
    stock.ReportDefinitions().All(x => x.Output == "rows"
        ? x.Recipe != null && x.Tables.Count > 0
            && x.Tables.All(t => t.Value.Length > 0 && t.Value.Distinct().Count() == t.Value.Length)
        : x.Output == "pdf" && x.Tables.Count == 0 && x.Recipe == null));
// The reflection walk covers instance and static, public and non-public members declared on each
// type, including method parameters. A generic type counts as AutoCount if any of its type
// arguments comes from an AutoCount assembly.
r.Check("report catalog: names no AutoCount type, so it loads without AutoCount's files", () =>
{
var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
Func<Type, bool> isAutoCount = (t) => t.Assembly.GetName().Name.StartsWith("AutoCount", StringComparison.OrdinalIgnoreCase)
    || (t.IsGenericType && t.GetGenericArguments().Any(a => a.Assembly.GetName().Name.StartsWith("AutoCount", StringComparison.OrdinalIgnoreCase)));
foreach (Type t in new[] { typeof(AutoCountReports), typeof(ReportDefinition), typeof(ReportInput),
    typeof(ReportRun), typeof(ReportRecipe), typeof(ReportRecipeGuard), typeof(ReportRecipeGuard.Resolved) })
    if (t.GetFields(flags).Any(f => isAutoCount(f.FieldType))
        || t.GetProperties(flags).Any(p => isAutoCount(p.PropertyType))
        || t.GetMethods(flags).Any(m => isAutoCount(m.ReturnType) || m.GetParameters().Any(p => isAutoCount(p.ParameterType))))
        return false;
// This call also exercises the catalog itself, so the check fails if the catalog does not find its
// own PDF report.
return AutoCountReports.Find("debtorStatement") != null;
});
// stockCard must be described with rows output, an optional itemCode input, a Balance column in
// Detail, and not ready. The PDF entry carries no ready key at all.
r.Check("report catalog: the probe's description names each input and table, and says this PC cannot run a recipe without AutoCount's files", () =>
{
var described = ProbeHandler.DescribeReports(stock, false);
var row = (JObject)described["stockCard"];
return described.Count == 4 && (string)row["output"] == "rows"
    && row["inputs"].Any(x => (string)x["name"] == "itemCode" && !(bool)x["required"])
    && row["tables"]["Detail"].Any(x => (string)x == "Balance")
    && !(bool)row["ready"] && ((string)row["reason"]).Contains("AutoCount's own files")
    && (string)described["debtorStatement"]["output"] == "pdf" && described["debtorStatement"]["ready"] == null;
});
// creditorAging's recipe never uses fromDate, so a request with only toDate passes and FromDate is
// set equal to ToDate, here both 2026-09-30.
r.Check("report as at a date: a recipe that never uses fromDate takes toDate alone, and a period report still needs both", () =>
{
var point = ErpReportHandler.Validate(stock, report(
    "{\"report\":\"creditorAging\",\"toDate\":\"2026-09-30\"}"));
return point.ToDate == new DateTime(2026, 9, 30) && point.FromDate == point.ToDate
    && !stock.FindReport("creditorAging").Recipe.UsesFromDate
    && stock.FindReport("stockCard").Recipe.UsesFromDate
    && stock.FindReport("itemProfitMargin").Recipe.UsesFromDate;
});
// stockCard's recipe uses fromDate, so leaving it out is refused rather than defaulted as on the
// PDF statement.
refusedStock("a stock card without fromDate (a data report covers both dates)", "validation",
    report("{\"report\":\"stockCard\",\"toDate\":\"2026-09-30\"}"));
refusedStock("an item profit margin without fromDate", "validation",
    report("{\"report\":\"itemProfitMargin\",\"itemCode\":\"CELCOM30\",\"toDate\":\"2026-09-30\"}"));
// Thirty-one characters is one past the 30-character limit.
refusedStock("an item code over 30 characters", "validation",
    report("{\"report\":\"stockCard\",\"itemCode\":\"" + new string('A', 31) + "\",\"fromDate\":\"2026-01-01\",\"toDate\":\"2026-09-30\"}"));
refusedStock("a location with a line break", "validation",
    report("{\"report\":\"stockCard\",\"itemCode\":\"CELCOM30\",\"location\":\"HQ\\nX\",\"fromDate\":\"2026-01-01\",\"toDate\":\"2026-09-30\"}"));
refusedStock("an item profit margin without toDate", "validation",
    report("{\"report\":\"itemProfitMargin\",\"fromDate\":\"2026-01-01\"}"));
// PDF reports are governed by the generic report allowlist.
refusedStock("a statement the connection does not allow", "policy",
    report("{\"report\":\"debtorStatement\",\"debtorCode\":\"300-A001\",\"toDate\":\"2026-09-30\"}"));

// Each case changes the stockCard sample before parsing it. A refusal needs both a null result and
// a non-empty reason.
Action<string, Action<JObject>> recipeRefused = (name, tweak) => r.Check("report recipe refused: " + name, () =>
{
    var recipe = (JObject)SampleRecipes()["stockCard"];
    tweak(recipe);
    return ReportDefinition.ParseRecipe("stockCard", recipe, out var why) == null && !string.IsNullOrEmpty(why);
});
r.Check("report recipe accepted: the sample recipes", () =>
    SampleRecipes().Properties().All(p => ReportDefinition.ParseRecipe(p.Name, p.Value, out _) != null));
// Only AutoCount form helpers are accepted, so a helper type from another namespace must fail.
recipeRefused("a helper that is not an AutoCount form helper", x => x["helper"] = "System.Diagnostics.ProcessFormHelper");
recipeRefused("a document command", x => x["helper"] = "AutoCount.Invoicing.Sales.Invoice.InvoiceCommand");
recipeRefused("a criteriaType that is not an AutoCount Criteria", x => x["criteriaType"] = "System.Diagnostics.ProcessStartInfo");
// A criteriaType needs $criteria among the inquire arguments, and $criteria needs a criteriaType.
recipeRefused("a criteriaType without $criteria in inquire", x =>
{
    x["criteriaType"] = "AutoCount.ARAP.CreditorAging.CreditorAgingCriteria";
    x["inquire"] = new JArray("$toDate");
});
recipeRefused("$criteria in inquire without a criteriaType", x => x["inquire"] = new JArray("$criteria"));
recipeRefused("an inquire argument that is a variable it does not have", x => x["inquire"] = new JArray("$today"));
recipeRefused("an inquire argument that is an object", x => x["inquire"] = new JArray(new JObject()));
// Nine arguments is one past the limit of eight.
recipeRefused("more than eight inquire arguments", x => x["inquire"] = new JArray(1, 2, 3, 4, 5, 6, 7, 8, 9));
// Any mix of strings, booleans and numbers is accepted in inquire. Setting a criteriaType without
// touching inquire yields exactly one "$criteria" argument, while an explicit empty inquire stays
// empty.
r.Check("report recipe accepted: inquire arguments of any order and kind, a criteriaType with the default $criteria", () =>
{
var reordered = (JObject)SampleRecipes()["stockCard"];
reordered["inquire"] = new JArray("$toDate", true, "x", 3);
var criteriaType = (JObject)SampleRecipes()["stockCard"];
criteriaType["criteriaType"] = "AutoCount.ARAP.CreditorAging.CreditorAgingCriteria";
var pointRecipe = (JObject)SampleRecipes()["stockCard"];
pointRecipe["inquire"] = new JArray();
var withType = ReportDefinition.ParseRecipe("stockCard", criteriaType, out _);
var point = ReportDefinition.ParseRecipe("stockCard", pointRecipe, out _);
return ReportDefinition.ParseRecipe("stockCard", reordered, out _) != null
    && withType != null && withType.Recipe.Inquire.Count == 1 && (string)withType.Recipe.Inquire[0] == "$criteria"
    && point != null && point.Recipe.Inquire.Count == 0;
});
// A property the recipe format does not know makes the whole recipe fail to parse.
recipeRefused("an unknown property", x => x["run"] = "calc.exe");
recipeRefused("a criteria value that is a variable it does not have", x => ((JObject)x["criteria"])["FromDate"] = "$today");
recipeRefused("a criteria value that is an object", x => ((JObject)x["criteria"])["FromDate"] = new JObject());
// A dotted name is refused as a path, and the same rule applies to result further down.
recipeRefused("a criteria name that is a path", x => ((JObject)x["criteria"])["A.B"] = true);
recipeRefused("a filter that names no input", x => ((JObject)x["filters"])["StockItemFilter"] = "nothing");
// ActiveItem is refused as a filter because the same name is already used as a criteria in the
// sample.
recipeRefused("a filter that is also a criteria", x => ((JObject)x["filters"])["ActiveItem"] = "itemCode");
recipeRefused("create other than new or Create", x => x["create"] = "Run");
recipeRefused("no tables", x => x["tables"] = new JObject());
recipeRefused("a column name that is not a name", x => ((JObject)x["tables"])["Master"] = new JArray("A B"));
recipeRefused("a result that is a path", x => x["result"] = "A.B");
// A recipe may not take the name of a compiled report, and the reason must say it is built in.
r.Check("report recipe refused: a name that is built in", () =>
    ReportDefinition.ParseRecipe("debtorStatement", SampleRecipes()["stockCard"], out var why) == null && why.Contains("built in"));
// The guard checks run on the same runner, so their results are added to these.
ReportRecipeGuardChecks(r);
}
}
