using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using VelriRix.Business.AutoCount;
using VelriRix.Business.Brirador;

namespace VelriRix.Business.ERP
{
    /// <summary>--try-report: a trial run of a report on a setup.json connection, as erp.report runs it, on this PC.</summary>
    public static class TryReportCli
    {
        /// <summary>--try-report &lt;connection&gt; &lt;report&gt; --toDate yyyy-MM-dd [--fromDate yyyy-MM-dd] [--&lt;input&gt; &lt;value&gt; ...]
        /// [--recipe &lt;file.json&gt;] [--out &lt;file&gt;]. A recipe file tries a report not yet given to the connection.</summary>
        public static int Run(string[] args)
        {
            if (args.Length < 3 || (args.Length - 3) % 2 != 0)
            {
                Console.Error.WriteLine("Usage: VelriRix.exe --try-report <connection> <report> --toDate yyyy-MM-dd [--fromDate yyyy-MM-dd] [--<input> <value> ...] [--recipe <file.json>] [--out <file>]");
                Console.Error.WriteLine("       e.g. --try-report autocount debtorStatement --debtorCode 300-A001 --toDate 2026-09-30 --statementType balanceBF");
                return 2;
            }
            var body = new JObject();
            string recipeFile = null, outFile = null;
            for (int i = 3; i < args.Length; i += 2)
            {
                string name = args[i].StartsWith("--", StringComparison.Ordinal) ? args[i].Substring(2) : args[i];
                if (name == "recipe") { recipeFile = args[i + 1]; }
                else if (name == "out") { outFile = args[i + 1]; }
                else { body[name] = args[i + 1]; }
            }
            string report = args[2];
            body["report"] = report;

            var config = BriradorAgentConfig.LoadFromSetupFile(BriradorAgentConfig.DefaultSetupPath, LogManager.GetCurrentClassLogger());
            var connection = config == null ? null : config.FindConnection(args[1]);
            if (connection == null)
            {
                Console.Error.WriteLine("setup.json has no connection named " + args[1] + ".");
                return 2;
            }
            if (recipeFile != null)
            {
                string why;
                var definition = ReportDefinition.ParseRecipe(report, BriradorAgentConfig.ParseJson(File.ReadAllText(recipeFile)), out why);
                if (definition == null)
                {
                    Console.Error.WriteLine("The recipe in " + recipeFile + " is refused: " + why + ".");
                    return 1;
                }
                connection.ReportRecipes[report] = definition;
            }
            // A trial on this PC may run any report the connection knows.
            if (connection.FindReport(report) != null)
            {
                connection.Reports.Add(report);
            }

            try
            {
                var plan = ErpReportHandler.Validate(connection, body);
                var result = new ErpReportHandler().ExecuteAsync(connection, plan, DateTime.UtcNow.AddMinutes(10), CancellationToken.None).GetAwaiter().GetResult();
                if (result["pdf"] != null)
                {
                    byte[] pdf = Convert.FromBase64String((string)result["pdf"]);
                    outFile = outFile ?? report + (plan.DebtorCode == null ? "" : "-" + plan.DebtorCode) + ".pdf";
                    File.WriteAllBytes(outFile, pdf);
                    Console.Out.WriteLine(report + " " + result["fromDate"] + " to " + result["toDate"] + ": wrote " + outFile + " (" + pdf.Length + " bytes, template "
                        + result["template"] + ", " + result["rows"] + " rows).");
                }
                else if (outFile != null)
                {
                    File.WriteAllText(outFile, result.ToString(Formatting.Indented));
                    Console.Out.WriteLine(report + " " + result["fromDate"] + " to " + result["toDate"] + ": wrote " + outFile + ".");
                }
                else
                {
                    Console.Out.WriteLine(result.ToString(Formatting.Indented));
                }
                return 0;
            }
            catch (ConnectorException ex)
            {
                Console.Error.WriteLine("Refused (" + ex.Kind + "): " + ex.Message);
                return 1;
            }
        }
    }
}
