using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using VelriRix.Business.AutoCount;

namespace VelriRix.Business.Brirador
{
    /// <summary>One erp.report request validated, ready to run.</summary>
    public sealed class ReportPlan
    {
        public ReportDefinition Report { get; set; }
        public Dictionary<string, string> Inputs { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }

        /// <summary>The debtor statement's customer and statement type; null on a recipe report.</summary>
        public string DebtorCode { get; set; }
        public string StatementType { get; set; }

        public string Input(string name)
        {
            string value;
            return Inputs.TryGetValue(name, out value) ? value : null;
        }
    }

    /// <summary>
    /// Answers "erp.report": a built-in report as a PDF (the debtor statement) or a report a
    /// connection's recipe describes as rows, for the reports the connection allows.
    /// </summary>
    public sealed class ErpReportHandler
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        const int MaxInput = 30;

        /// <summary>The reports compiled into this agent.</summary>
        public static readonly HashSet<string> KnownReports = new HashSet<string>(AutoCountReports.All.Select(x => x.Key), StringComparer.Ordinal);

        /// <summary>The debtor statement's types, by the number AutoCount gives each.</summary>
        static readonly Dictionary<string, int> StatementTypes = new Dictionary<string, int>(StringComparer.Ordinal) { { "default", 0 }, { "balanceBF", 1 } };

        public static ReportPlan Validate(BriradorConnectionConfig connection, JObject body)
        {
            if (body == null) throw new ConnectorException("validation", "erp.report requires a body.");
            string name = body["report"] != null && body["report"].Type == JTokenType.String ? (string)body["report"] : null;
            ReportDefinition report = connection.FindReport(name);
            if (report == null) throw new ConnectorException("policy", "'" + name + "' is not a report this connector runs.");
            if (!connection.IsReportAllowed(name))
                throw new ConnectorException("policy", "The report '" + name + "' is not allowed by this connection's reports allowlist.");
            if (connection.AutoCount == null) throw new ConnectorException("policy", "erp.report needs the connection's AutoCount sign-in.");

            var plan = new ReportPlan { Report = report };
            foreach (ReportInput input in report.Inputs)
            {
                JToken token = body[input.Name];
                if (token != null && token.Type != JTokenType.String && token.Type != JTokenType.Null)
                    throw new ConnectorException("validation", input.Name + " must be text.", input.Name);
                string value = ((string)token ?? string.Empty).Trim();
                if (value.Length == 0)
                {
                    if (input.Required) throw new ConnectorException("validation", input.Name + " is required.", input.Name);
                    continue;
                }
                if (value.Length > MaxInput || value.Any(char.IsControl))
                    throw new ConnectorException("validation", input.Name + " must be at most " + MaxInput.ToString(CultureInfo.InvariantCulture) + " characters on one line.", input.Name);
                plan.Inputs[input.Name] = value;
            }

            plan.ToDate = ReadDate(body, "toDate") ?? throw new ConnectorException("validation", "toDate is required.", "toDate");
            DateTime? fromDate = ReadDate(body, "fromDate");
            if (report.Recipe == null)
            {
                plan.FromDate = fromDate ?? new DateTime(plan.ToDate.Year, plan.ToDate.Month, 1);
                plan.DebtorCode = plan.Input("debtorCode");
                plan.StatementType = plan.Input("statementType") ?? "default";
                if (!StatementTypes.ContainsKey(plan.StatementType))
                    throw new ConnectorException("validation", "statementType is " + string.Join(" or ", StatementTypes.Keys) + ".", "statementType");
            }
            else if (report.Recipe.UsesFromDate)
            {
                plan.FromDate = fromDate ?? throw new ConnectorException("validation", "fromDate is required for " + report.Key + ".", "fromDate");
            }
            else
            {
                // A report as at one date.
                plan.FromDate = plan.ToDate;
            }
            if (plan.FromDate > plan.ToDate) throw new ConnectorException("validation", "fromDate is after toDate.", "fromDate");
            return plan;
        }

        static DateTime? ReadDate(JObject body, string name)
        {
            JToken token = body[name];
            if (token == null || token.Type == JTokenType.Null) return null;
            DateTime date;
            if (token.Type != JTokenType.String
                || !DateTime.TryParseExact((string)token, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                throw new ConnectorException("validation", name + " must be a date as yyyy-MM-dd.", name);
            return date;
        }

        /// <summary>
        /// Runs a validated report, one AutoCount call at a time (the SDK is process-global),
        /// waiting for it no longer than the deadline.
        /// </summary>
        public async Task<JObject> ExecuteAsync(BriradorConnectionConfig connection, ReportPlan plan, DateTime deadlineUtc, CancellationToken cancellationToken)
        {
            string notReady = AutoCountReports.NotReadyReason(connection.AutoCount != null);
            if (notReady != null) throw new ConnectorException("unavailable", notReady);

            TimeSpan remaining = deadlineUtc - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero || !await ErpCommandHandler.SdkLock.WaitAsync(remaining, cancellationToken).ConfigureAwait(false))
                throw new ConnectorException("unavailable", "Timed out waiting for the previous AutoCount operation to finish.");
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                JObject server = (JObject)connection.AutoCount.DeepClone();
                JObject result = plan.Report.Recipe == null ? Statement(server, plan) : Recipe(server, plan);
                result["report"] = plan.Report.Key;
                result["output"] = plan.Report.Output;
                result["fromDate"] = plan.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                result["toDate"] = plan.ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return result;
            }
            catch (KeyNotFoundException ex)
            {
                throw new ConnectorException("notFound", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ConnectorException("unavailable", ex.Message);
            }
            catch (Exception ex)
            {
                throw ErrorMapper.ForErp(ex);
            }
            finally
            {
                ErpCommandHandler.SdkLock.Release();
                logger.Info("AutoCount report " + plan.Report.Key + " ran in " + clock.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms.");
            }
        }

        static JObject Statement(JObject server, ReportPlan plan)
        {
            DebtorStatementExporter.Result statement = new DebtorStatementExporter().Export(server, plan.DebtorCode, plan.FromDate, plan.ToDate, StatementTypes[plan.StatementType]);
            return new JObject
            {
                ["debtorCode"] = plan.DebtorCode,
                ["statementType"] = plan.StatementType,
                ["template"] = statement.Template,
                ["rows"] = statement.Rows,
                ["pdf"] = Convert.ToBase64String(statement.Pdf)
            };
        }

        /// <summary>Runs a recipe: its report class made, its criteria set, its filters given the inputs, inquired, and its tables read.</summary>
        static JObject Recipe(JObject server, ReportPlan plan)
        {
            ReportRecipeGuard.Resolved resolved = ReportRecipeGuard.Resolve(plan.Report.Recipe);
            var run = new ReportRun { FromDate = plan.FromDate, ToDate = plan.ToDate };
            foreach (KeyValuePair<string, string> input in plan.Inputs) run.Inputs[input.Key] = input.Value;

            object helper = ReportRecipeGuard.CreateHelper(resolved, SignIn(server));
            object criteria = ReportRecipeGuard.ApplyCriteria(resolved, helper, run);
            foreach (KeyValuePair<object, string> filter in ReportRecipeGuard.FilterTargets(resolved, criteria))
            {
                if (run[filter.Value] != null)
                    filter.Key.GetType().GetMethod("ByOne", new[] { typeof(string) }).Invoke(filter.Key, new object[] { run[filter.Value] });
            }
            object returned = ReportRecipeGuard.Inquire(resolved, helper, criteria, run);
            object data = ReportRecipeGuard.ResultOf(resolved, helper) ?? returned;
            DataSet set = data as DataSet;
            if (set == null && data is DataTable)
            {
                set = new DataSet();
                set.Tables.Add(((DataTable)data).Copy());
                set.Tables[0].TableName = plan.Report.Tables.Keys.First();
            }

            var tables = new JObject();
            foreach (KeyValuePair<string, string[]> table in plan.Report.Tables)
            {
                DataTable source = set == null ? null : set.Tables[table.Key];
                var rows = new JArray();
                for (int i = 0; source != null && i < source.Rows.Count && i < AutoCountReports.MaxRowsPerTable; i++)
                {
                    DataRow row = source.Rows[i];
                    rows.Add(new JArray(table.Value.Select(c => source.Columns.Contains(c) && row[c] != DBNull.Value ? new JValue(row[c]) : JValue.CreateNull()).ToArray()));
                }
                tables[table.Key] = new JObject
                {
                    ["columns"] = new JArray(table.Value.Cast<object>().ToArray()),
                    ["rows"] = rows,
                    ["truncated"] = source != null && source.Rows.Count > AutoCountReports.MaxRowsPerTable
                };
            }
            return new JObject { ["tables"] = tables };
        }

        /// <summary>An AutoCount session signed in as the connection's AutoCount user. AutoCount's types stay in here,
        /// so the rest of this class loads without AutoCount's files.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static object SignIn(JObject server)
        {
            return DebtorStatementExporter.SignIn(server);
        }
    }
}
