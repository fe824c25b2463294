/*
 * Submits documents to an accounting database, checks whether records exist there, and pulls table
 * rows changed since a given time. Each public method builds a fresh Connector from the server
 * JSON's db, dcf, username and password fields, falling back to fixed defaults when the
 * credentials are missing. It wraps that connector in a SQLAccountingServiceBase and hands the
 * work to it. RetrieveTable also fills the SQL's @date placeholder, can turn RTF customer notes
 * into plain text, and reports the newest LastModified it saw. SQLSchemaModel describes a tree of
 * fields.
 */
using VelriRix.Business.SQLAccounting;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VelriRix.Business.SQLAccounting
{
    public class SQLAccountManager
    {
        private Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Reads type and payload from the model and passes them to Submit, returning its result.
        /// None of these methods await anything, so each runs synchronously before its task
        /// completes.
        /// </summary>
        public async Task<object> Execute(JObject server, JObject model)
        {
            try
            {
                var payload = model["payload"] as JObject;
                var type = model["type"]?.ToString();
                Connector asc = new Connector(server["db"].ToString(), server["dcf"].ToString(), server["username"]?.ToString() ?? "ADMIN", server["password"]?.ToString() ?? "ADMIN");
                // Relogin is true only when the JSON value is a real boolean true; the string
                // "true" or a missing key gives false.
                var relogin = server["relogin"] is JValue && server["relogin"].Type == JTokenType.Boolean && (bool) server["relogin"] == true;
                SQLAccountingServiceBase sqlAccounting = new SQLAccountingServiceBase(asc);
                var docNo = sqlAccounting.Submit(payload, type, relogin);
                return docNo;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // A bare throw rethrows after logging and keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Unlike Execute, this reads type from the payload itself and removes it before
        /// submitting, so the caller's payload object is changed.
        /// </summary>
        public async Task<object> ExecuteOld(JObject server, JObject payload)
        {
            try
            {
                logger.Debug(string.Format("Execute {0}", payload));
                Connector asc = new Connector(server["db"].ToString(), server["dcf"].ToString(), server["username"]?.ToString() ?? "ADMIN", server["password"]?.ToString() ?? "ADMIN");
                var type = payload["type"]?.ToString();
                logger.Debug("Execute " + type);
                payload.Remove("type");
                var relogin = server["relogin"] is JValue && server["relogin"].Type == JTokenType.Boolean && (bool)server["relogin"] == true;
                SQLAccountingServiceBase sqlAccounting = new SQLAccountingServiceBase(asc);
                var docNo = sqlAccounting.Submit(payload, type, relogin);
                return docNo;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Also removes type from the caller's payload. With no try/catch, any failure reaches the
        /// caller without being logged.
        /// </summary>
        public async Task<bool> CheckExists(JObject server, JObject payload)
        {
            Connector asc = new Connector(server["db"].ToString(), server["dcf"].ToString(), server["username"]?.ToString() ?? "ADMIN", server["password"]?.ToString() ?? "ADMIN");
            var type = payload["type"]?.ToString();
            payload.Remove("type");
            SQLAccountingServiceBase sqlAccounting = new SQLAccountingServiceBase(asc);
            bool success = sqlAccounting.CheckExists(payload, type);
            return success;
        }

        /// <summary>
        /// Returns the rows, a constant true, and the newest of the input time and every row's
        /// LastModified value.
        /// </summary>
        public async Task<(JArray, bool, DateTime?)> RetrieveTable(JObject server, string sql, DateTime lastModified, JObject job)
        {
            Connector asc = new Connector(server["db"].ToString(), server["dcf"].ToString(), server["username"]?.ToString() ?? "ADMIN", server["password"]?.ToString() ?? "ADMIN");
            try
            {
                SQLAccountingServiceBase sqlAccounting = new SQLAccountingServiceBase(asc);
                if (job["options"]?["bigIntLastSync"] is JValue && job["options"]["bigIntLastSync"].Type == JTokenType.Boolean && (bool)job["options"]["bigIntLastSync"])
                {
                    // With bigIntLastSync set, @date becomes quoted Unix seconds, so a UTC time
                    // ten seconds after the epoch gives '10'. A DateTime of unspecified kind is
                    // read as local time.
                    long lastModifiedUnixTimeSeconds = new DateTimeOffset(lastModified).ToUnixTimeSeconds();
                    sql = sql.Replace("@date", string.Format("'{0}'", lastModifiedUnixTimeSeconds));
                } else
                {
                    // Otherwise @date becomes a quoted text timestamp with milliseconds, in
                    // yyyy-MM-dd HH:mm:ss.fff form.
                    sql = sql.Replace("@date", string.Format("'{0}'", lastModified.ToString("yyyy-MM-dd HH:mm:ss.fff")));
                }
                JArray rows = sqlAccounting.RetrieveTable(sql);
                foreach (JObject row in rows)
                {
                    foreach (var prop in row.Properties())
                    {
                        // The conversion runs only when stringifyRTF is a boolean true, the SQL
                        // text contains AR_CUSTOMER, and the column is NOTE, ignoring case. The
                        // bytes are decoded as UTF-8 and loaded into a WinForms RichTextBox, whose
                        // Text property gives the plain text.
                        if (job["options"]?["stringifyRTF"] is JValue && job["options"]["stringifyRTF"].Type == JTokenType.Boolean && (bool)job["options"]["stringifyRTF"] && sql.Contains("AR_CUSTOMER") && prop.Name.ToLowerInvariant() == "NOTE".ToLowerInvariant())
                        {
                            byte[] documentByte = (byte[])row[prop.Name];
                            string rtfText = System.Text.Encoding.UTF8.GetString(documentByte);
                            using (var richTextBox = new System.Windows.Forms.RichTextBox())
                            {
                                richTextBox.Rtf = rtfText;
                                row[prop.Name] = richTextBox.Text;
                            }
                        }
                        if (prop.Name.ToLowerInvariant() == "LastModified".ToLowerInvariant())
                        {
                            DateTime temp;
                            if (job["options"]?["bigIntLastSync"] is JValue && job["options"]["bigIntLastSync"].Type == JTokenType.Boolean && (bool)job["options"]["bigIntLastSync"])
                            {
                                // Unix seconds are turned into local time and written back as
                                // text, so callers get a readable timestamp rather than a number.
                                temp = DateTimeOffset.FromUnixTimeSeconds(long.Parse(row[prop.Name].ToString())).LocalDateTime;
                                row[prop.Name] = temp.ToString("yyyy-MM-ddTHH:mm:ss.fff");
                            } else
                            {
                                temp = Convert.ToDateTime(row[prop.Name].ToString());
                            }
                            // If the input is 10:00 and the rows hold 09:00 and 11:00, the result
                            // is 11:00. With no rows, the input comes back unchanged.
                            lastModified = temp > lastModified ? temp : lastModified;
                        }
                    }
                }
                // Kill runs on both the success and failure paths, so the connector is shut down
                // either way.
                asc.Kill();
                return (rows, true, lastModified);
            }
            catch (Exception ex)
            {
                // Log the exception
                logger.Error(ex);
                asc.Kill();
                throw ex;
            }
        }

    }
    /// <summary>
    /// One node of a field schema. Fields starts as an empty list so children can be added without
    /// a null check. ToString gives "Name (Y): Type" for required fields.
    /// </summary>
    public class SQLSchemaModel
    {
        public SQLSchemaModel()
        {
            Fields = new List<SQLSchemaModel>();
        }
        public string AttributeName { get; set; }
        public FieldType FieldType { get; set; }
        public Boolean Required { get; set; }
        public int FieldTypeValue { get; set; }
        public string SubType { get; set; }
        public int Width { get; set; }
        public int Decimals { get; set; }
        public List<SQLSchemaModel> Fields { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1}: {2}", AttributeName, Required ? "(Y)" : "", FieldType);
        }
    }
}
