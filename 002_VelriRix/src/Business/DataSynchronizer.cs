using AutoCount.Authentication;
using VelriRix.Business.AutoCount;
using VelriRix.Properties;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace VelriRix.Business
{
    // The scheduled sync of the AutoCount book named in Settings (AutoCountServer, AutoCountDatabase, AutoCountDBUsername/DBPassword,
    // signed in as AutoCountUser/AutoCountPassword): the items, debtors and debtors' branches changed since Settings.LastSync are
    // posted as { list: [...] } to ItemHook, DebtorHook and BranchHook; LastSync then moves to the time this run began.
    public class DataSynchronizer
    {
        private Logger logger = LogManager.GetCurrentClassLogger();

        public async Task Run()
        {
            Settings settings = Settings.Default;
            DateTime startedAt = DateTime.Now;
            var dbSetting = AutoCountManager.NewDBSetting(settings.AutoCountServer, settings.AutoCountDBUsername, settings.AutoCountDBPassword, settings.AutoCountDatabase);
            try
            {
                if (!new UserSession(dbSetting).Login(settings.AutoCountUser, settings.AutoCountPassword))
                {
                    throw new ApplicationException("AutoCount did not accept the user " + settings.AutoCountUser + ".");
                }
                await Push(dbSetting.ConnectionString, "SELECT * FROM Item WHERE LastModified > @date", settings.ItemHook, settings.LastSync);
                await Push(dbSetting.ConnectionString, "SELECT * FROM Debtor WHERE LastModified > @date", settings.DebtorHook, settings.LastSync);
                await Push(dbSetting.ConnectionString, "SELECT b.* FROM Branch b INNER JOIN Debtor d ON d.AccNo = b.AccNo WHERE d.LastModified > @date", settings.BranchHook, settings.LastSync);
            }
            finally
            {
                AutoCountManager.ReleaseConnections(dbSetting);
            }
            settings.LastSync = startedAt;
            settings.Save();
        }

        private async Task Push(string connectionString, string sql, string hook, DateTime lastSync)
        {
            DataTable table = new DataTable();
            using (SqlDataAdapter adapter = new SqlDataAdapter(sql, connectionString))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@date", lastSync);
                adapter.Fill(table);
            }
            logger.Info(string.Format("{0} row(s) changed since {1} for {2}", table.Rows.Count, lastSync, hook));
            if (table.Rows.Count == 0)
            {
                return;
            }
            var content = new StringContent(new JObject { ["list"] = JArray.FromObject(table) }.ToString(), Encoding.UTF8, "application/json");
            using var client = new HttpClient();
            using HttpResponseMessage response = await client.PostAsync(hook, content);
            if (!response.IsSuccessStatusCode)
            {
                throw new ApplicationException(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
