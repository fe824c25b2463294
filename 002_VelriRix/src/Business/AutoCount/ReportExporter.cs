using System;
using System.IO;
using AutoCount.Authentication;
using AutoCount.Data;
using AutoCount.Invoicing.Sales.Invoice;
using AutoCount.Report;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.AutoCount
{
    // Prints a sales invoice to PDF from the account book's own report template.
    // The account book is opened with AutoCount's own SDK, using the first
    // server listed in setup.json.
    public class ReportExporter
    {
        // Returns the path of the PDF written. Throws if the invoice is not on
        // this book.
        public string Generate(string id, string serverName, string templateName = "Invoice")
        {
            long documentKey = long.Parse(id);
            JObject server = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup.json")))["AutoCountServers"][0] as JObject;
            string host = server["server"].ToString();
            string database = server["database"].ToString();
            string databaseUser = server["dbUsername"].ToString();
            string databasePassword = server["dbPassword"].ToString();

            UserSession session = new UserSession(new DBSetting(DBServerType.SQL2000, host, databaseUser, databasePassword, database, false));
            InvoiceListingReport report = InvoiceListingReport.Create(session);

            object documentNo = session.DBSetting.ExecuteScalar("SELECT DocNo FROM IV WHERE DocKey=?", documentKey);
            if (documentNo == null) { throw new ApplicationException("Document not found"); }

            ReportInfo info = new ReportInfo("Invoice", "INV_SALES_IV_DOC_REPORT_PRINT", "INV_SALES_IV_DOC_REPORT_EXPORT", "");
            info.DocType = "IV";
            info.DocKey = documentKey;
            info.UpdatePrintCountTableName = "IV";

            string pdfFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.Format("{0}.pdf", documentNo));
            object dataSource = report.GetReportDataSource(documentKey);
            ReportTool.ExportReportByName(templateName, dataSource, session, new BasicReportOption(), info, pdfFilePath, ExportFormat.Pdf);

            return pdfFilePath;
        }
    }
}
