using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using AutoCount.Authentication;
using AutoCount.Data;
using AutoCount.Report;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.AutoCount
{
    // One input a report asks for: its name, whether it must be given, and
    // a short description of what it is.
    public sealed class ReportInput
    {
        public string Name { get; set; }
        public bool Required { get; set; }
        public string What { get; set; }
    }

    // The values a report is run with: the period and the named inputs.
    public sealed class ReportRun
    {
        public Dictionary<string, string> Inputs { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }

        // The value of a named input, or null when it was not given.
        public string this[string name] => Inputs.TryGetValue(name, out string value) ? value : null;
    }

    // How a report without code of its own is run: the AutoCount report class
    // to use, how it is created ("new" or "Create"), the criteria and filters
    // set on it, and the arguments handed to its inquire.
    public sealed class ReportRecipe
    {
        public string Helper { get; set; }
        public string Create { get; set; } = "new";
        // The name of a Criteria class when the recipe collects one; it is
        // handed to the inquire as "$criteria".
        public string CriteriaType { get; set; }
        public Dictionary<string, JToken> Criteria { get; } = new Dictionary<string, JToken>(StringComparer.Ordinal);
        public Dictionary<string, string> Filters { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public List<JToken> Inquire { get; } = new List<JToken>();
        // The property whose value is given back.
        public string Result { get; set; }
        public bool UsesFromDate
        {
            get
            {
                bool HasDate(JToken x) => x.Type == JTokenType.String && (string)x == "$fromDate";
                return Criteria.Values.Any(HasDate) || Inquire.Any(HasDate);
            }
        }
    }

    public sealed class ReportDefinition
    {
        public string Key { get; set; }
        public string Output { get; set; }
        public List<ReportInput> Inputs { get; set; } = new List<ReportInput>();
        public Dictionary<string, string[]> Tables { get; set; } = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // Only on reports built from a recipe.
        public ReportRecipe Recipe { get; set; }
        static readonly Regex Identifier = new Regex(@"^[A-Za-z_][A-Za-z0-9_]{0,63}$");
        static readonly Regex KeyPattern = new Regex(@"^[A-Za-z]{1,40}$");
        static readonly string[] RecipeProperties = { "inputs", "tables", "helper", "create", "criteria", "filters", "inquire", "criteriaType", "result" };

        // Reads a report recipe. Null with the reason when the recipe is not
        // a valid one.
        public static ReportDefinition ParseRecipe(string key, JToken token, out string refusal)
        {
            refusal = null;
            JObject recipe = token as JObject;
            if (recipe == null) { refusal = "a recipe is an object"; }
            else if (key == null || !KeyPattern.IsMatch(key)) { refusal = "the report name is letters only"; }
            else if (AutoCountReports.Find(key) != null) { refusal = "a report of that name is built in"; }
            else if (recipe.Properties().Any(x => !RecipeProperties.Contains(x.Name))) { refusal = "unknown property " + recipe.Properties().First(x => !RecipeProperties.Contains(x.Name)).Name; }
            if (refusal != null) { return null; }

            var definition = new ReportDefinition { Key = key, Output = "rows" };
            if (!(recipe["inputs"] is JArray inputs)) { inputs = new JArray(); }
            if (inputs.Count > 8) { return Refuse("at most 8 inputs", out refusal); }
            foreach (JToken item in inputs)
            {
                string name = (string)(item as JObject)?["name"];
                string what = (string)(item as JObject)?["what"];
                if (name == null || !Identifier.IsMatch(name) || what == null || what.Length > 40
                    || what.Any(char.IsControl)) { return Refuse("each input has a name and a short 'what'", out refusal); }
                if (definition.Inputs.Any(x => x.Name == name)) { return Refuse("input " + name + " twice", out refusal); }
                definition.Inputs.Add(new ReportInput { Name = name, What = what, Required = (bool?)item["required"] ?? false });
            }

            JToken tables = recipe["tables"];
            if (!(tables is JObject tableMap) || tableMap.Count == 0 || tableMap.Count > 8) { return Refuse("1 to 8 tables", out refusal); }
            foreach (JProperty table in tableMap.Properties())
            {
                string[] columns = (table.Value as JArray)?.Select(x => x.Type == JTokenType.String ? (string)x : null).ToArray();
                if (!Identifier.IsMatch(table.Name) || columns == null || columns.Length == 0 || columns.Length > 60
                    || columns.Any(x => x == null || !Identifier.IsMatch(x)) || columns.Distinct().Count() != columns.Length)
                { return Refuse("table " + table.Name + " needs 1 to 60 distinct column names", out refusal); }
                definition.Tables[table.Name] = columns;
            }

            // The report class, how it is created, and what it is asked.
            var reportRecipe = new ReportRecipe
            {
                Helper = (string)recipe["helper"],
                Create = (string)recipe["create"] ?? "new",
                Result = (string)recipe["result"]
            };
            if (!ReportRecipeGuard.IsAllowedTypeName(reportRecipe.Helper)) { return Refuse("the helper must be an AutoCount report class (not a Command)", out refusal); }
            if (reportRecipe.Create != "new" && reportRecipe.Create != "Create") { return Refuse("create is \"new\" or \"Create\"", out refusal); }
            if (reportRecipe.Result != null && !Identifier.IsMatch(reportRecipe.Result)) { return Refuse("result names a property", out refusal); }
            if (recipe["criteriaType"] != null)
            {
                reportRecipe.CriteriaType = recipe["criteriaType"].Type == JTokenType.String ? (string)recipe["criteriaType"] : null;
                if (!ReportRecipeGuard.IsAllowedCriteriaTypeName(reportRecipe.CriteriaType))
                {
                    return Refuse("criteriaType must be an AutoCount …Criteria type", out refusal);
                }
            }
            var argumentList = recipe["inquire"] as JArray;
            if (recipe["inquire"] != null)
            {
                if (argumentList == null || argumentList.Count > 8) { return Refuse("inquire is a list of at most 8 arguments", out refusal); }
            }
            if (argumentList == null)
            {
                // Without a list: the criteria, or else the period
                if (reportRecipe.CriteriaType != null) { reportRecipe.Inquire.Add("$criteria"); }
                else { reportRecipe.Inquire.Add("$fromDate"); reportRecipe.Inquire.Add("$toDate"); }
            }
            else
            {
                foreach (JToken argument in argumentList)
                {
                    // a $-name is substituted at the run: the period or "$criteria"
                    string name = argument.Type == JTokenType.String ? (string)argument : null;
                    if (!(argument.Type == JTokenType.Boolean || argument.Type == JTokenType.Integer || argument.Type == JTokenType.Float
                        || name != null && name.Length <= 80 && (!name.StartsWith("$") || name == "$fromDate" || name == "$toDate" || name == "$criteria"))) { return Refuse("inquire arguments are the period, \"$criteria\", a bool, a number or a short text", out refusal); }
                    reportRecipe.Inquire.Add(argument.DeepClone());
                }
            }
            // $criteria belongs in a report inquire exactly when the recipe
            // collects one
            if (reportRecipe.Inquire.Any(x => x.Type == JTokenType.String && (string)x == "$criteria") != (reportRecipe.CriteriaType != null))
            {
                return Refuse("\"$criteria\" is an inquire argument exactly when there is a criteriaType", out refusal);
            }
            var criteria = recipe["criteria"] as JObject ?? new JObject();
            if (recipe["criteria"] != null && recipe["criteria"].Type != JTokenType.Object || criteria.Count > 40) { return Refuse("criteria is an object of at most 40 properties", out refusal); }
            foreach (JProperty argument in criteria.Properties())
            {
                string value = argument.Value.Type == JTokenType.String ? (string)argument.Value : null;
                bool fine = argument.Value.Type == JTokenType.Boolean || argument.Value.Type == JTokenType.Integer || argument.Value.Type == JTokenType.Float
                    || value != null && value.Length <= 80 && (!value.StartsWith("$") || value == "$fromDate" || value == "$toDate");
                if (!Identifier.IsMatch(argument.Name) || !fine) { return Refuse("criteria " + argument.Name + " is a bool, a number, a short text or the period", out refusal); }
                reportRecipe.Criteria[argument.Name] = argument.Value.DeepClone();
            }
            var filters = recipe["filters"] as JObject ?? new JObject();
            if (recipe["filters"] != null && recipe["filters"].Type != JTokenType.Object || filters.Count > 8) { return Refuse("filters is an object of at most 8 properties", out refusal); }
            foreach (JProperty filter in filters.Properties())
            {
                string input = filter.Value.Type == JTokenType.String ? (string)filter.Value : null;
                if (!Identifier.IsMatch(filter.Name) || input == null || definition.Inputs.All(x => x.Name != input) || reportRecipe.Criteria.ContainsKey(filter.Name)) { return Refuse("filter " + filter.Name + " names one of the report's inputs", out refusal); }
                reportRecipe.Filters[filter.Name] = input;
            }
            definition.Recipe = reportRecipe;
            return definition;
        }

        static ReportDefinition Refuse(string why, out string refusal)
        {
            refusal = why;
            return null;
        }

        public JObject Describe()
        {
            var tables = new JObject();
            foreach (KeyValuePair<string, string[]> table in Tables)
            {
                tables[table.Key] = new JArray(table.Value.Cast<object>().ToArray());
            }
            return new JObject
            {
                ["output"] = Output,
                ["inputs"] = new JArray(Inputs.Select(x => (object)new JObject { ["name"] = x.Name, ["required"] = x.Required }).ToArray()),
                ["tables"] = tables
            };
        }
    }

    // The built-in reports.
    public static class AutoCountReports
    {
        public const string DebtorStatement = "debtorStatement";

        public static bool SdkAvailable
        {
            get
            {
                try { return Type.GetType("AutoCount.Authentication.UserSession, AutoCount", false) != null; }
                catch (Exception) { return false; }
            }
        }

        public static string NotReadyReason(bool hasSignIn)
        {
            if (!hasSignIn) { return "Needs the AutoCount login for this book: on the PC, open the VelriRix, click this workspace's access link, then \"Change or test the sign-in\", and fill in AutoCount login."; }
            if (!SdkAvailable) { return "The VelriRix cannot find AutoCount's own files on this PC, which AutoCount reports run through."; }
            return null;
        }

        public static readonly IReadOnlyList<ReportDefinition> All = new List<ReportDefinition>
        {
            new ReportDefinition
            {
                Key = "debtorStatement",
                Output = "pdf",
                Inputs = { new ReportInput { Name = "debtorCode", Required = true, What = "customer code" }, new ReportInput { Name = "statementType" } },
            },
        };

        public const int MaxRowsPerTable = 5000;

        public static ReportDefinition Find(string key) => key == null ? null : All.FirstOrDefault(x => x.Key == key);

        public static JObject Describe()
        {
            var reports = new JObject();
            foreach (ReportDefinition report in All) { reports[report.Key] = report.Describe(); }
            return reports;
        }
    }
}
