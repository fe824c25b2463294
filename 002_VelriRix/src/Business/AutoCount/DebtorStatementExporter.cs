using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using AutoCount.ARAP;
using AutoCount.ARAP.DebtorStatement;
using AutoCount.Application;
using AutoCount.Authentication;
using AutoCount.Data;
using AutoCount.Report;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.AutoCount
{
    // The Debtor Statement by AutoCount's own hand: the caller fills in
    // FromDate, ToDate and StatementType for one debtor, DebtorStatement.Inquire
    // gives the tables, and the account book's default template turns them
    // into a PDF.
    public sealed class DebtorStatementExporter
    {
        // The report type is registered with AutoCount's report framework once
        // per process.
        private static readonly object registrationLock = new object();

        private static bool registered;

        public const string ReportType = "Debtor Statement";

        // The PDF, the template that made it and the number of rows inquired.
        public sealed class Result
        {
            public byte[] Pdf { get; set; }
            public string Template { get; set; }
            public int Rows { get; set; }
        }

        public Result Export(JObject server, string debtorCode, DateTime fromDate, DateTime toDate, int statementType)
        {
            UserSession session = SignIn(server);
            DBSetting db = session.DBSetting;
            string user = server["user"].ToString();

            // Applies AutoCount's own agent filter for this user.
            typeof(UserSession)
                .GetField("myFilterAgent", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .SetValue(session, FilterByAgent.Create(db, user));

            if (Convert.ToInt32(db.ExecuteScalar("SELECT COUNT(*) FROM Debtor WHERE AccNo=?", debtorCode)) == 0)
            {
                throw new KeyNotFoundException("Customer " + debtorCode + " is not in this AutoCount account book.");
            }
            Register();

            DebtorStatement report = DebtorStatement.Create(session);
            DebtorStatementCriteria criteria = new DebtorStatementCriteria
            {
                FromDate = fromDate,
                ToDate = toDate,
                StatementType = (DebtorStatementStringID)statementType,
                ZeroBalanceMethod = StatementZeroBalanceOption.IncludeAllDebtorBF,
            };
            criteria.DebtorFilter.ByOne(debtorCode);

            DataTable rows = report.Inquire(criteria);
            object dataSource = report.GetReportDataSource();

            // The account book's own default template.
            string template = ReportDBUtil.Create(db).GetDefaultReport(ReportType);
            if (string.IsNullOrEmpty(template))
            {
                throw new InvalidOperationException("The account book has no default Debtor Statement report template.");
            }

            // The PDF is written to a work folder under TEMP and removed once read.
            string workFolder = Path.Combine(Path.GetTempPath(), "VelriRix");
            Directory.CreateDirectory(workFolder);
            string pdfFilePath = Path.Combine(workFolder, Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                ReportInfo info = new ReportInfo(ReportType, "AR_REPORT_STATEMENT_PRINT", "AR_REPORT_STATEMENT_EXPORT", "");
                ReportTool.ExportReportByName(template, dataSource, session, new BasicReportOption(), info, pdfFilePath, ExportFormat.Pdf);
                return new Result { Pdf = File.ReadAllBytes(pdfFilePath), Template = template, Rows = rows == null ? 0 : rows.Rows.Count };
            }
            finally
            {
                try { if (File.Exists(pdfFilePath)) { File.Delete(pdfFilePath); } }
                catch (IOException) { }
            }
        }

        /// <summary>A session of the report framework, signed in as the AutoCount user the server settings keep.</summary>
        public static UserSession SignIn(JObject server)
        {
            // Sets the product version the report framework runs under.
            typeof(ProductVersion).GetMethod("SetFullProductVersion", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(null, new object[] { "2.2.0" });

            DBSetting db = new DBSetting(DBServerType.SQL2000, server["server"].ToString(), server["dbUsername"].ToString(), server["dbPassword"].ToString(), server["database"].ToString(), false);

            // Logs in as the AutoCount user the server settings keep.
            UserSession session = new UserSession(db);
            string user = server["user"].ToString();
            if (!session.Login(user, server["password"].ToString()))
            {
                throw new UnauthorizedAccessException("AutoCount refused the login of user " + user + ".");
            }
            return session;
        }

        // Registers the report type once; a second registration throws ArgumentException.
        private static void Register()
        {
            lock (registrationLock)
            {
                if (registered) { return; }
                try { AutoCountReport.RegisterReportType(ReportType, typeof(ReportTypeHandler)); }
                catch (ArgumentException)
                {
                    // Already registered.
                }
                registered = true;
            }
        }
    }
}
