/*
 * Renders a SQL script from a Liquid template in the job's JSON settings, exposing the given
 * documents to the template as "payload", then runs it against SQL Server. The job object is kept
 * from construction, and each Run reads its connection string, template and debug flag. In debug
 * mode the rendered script is only logged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Scriban;
using Scriban.Runtime;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace VelriRix.Business
{
    public class SQLExecuter
    {
        private JObject job;
        private Logger logger = LogManager.GetCurrentClassLogger();

        public SQLExecuter(JObject job)
        {
            this.job = job;
        }

        public async Task Run(JArray documents)
        { 
            var connectionString = job["connectionString"]?.ToString();
            var sqlTemplate = job["sqlTemplate"]?.ToString();
         
            var scriptObject = new ScriptObject();
            scriptObject.SetValue("payload", documents, false); 

            var vDebug = false;
            // Only a JSON boolean true enables debug; a string "true" or a missing key leaves it
            // off.
            if (job["debug"] != null && job["debug"].Type == JTokenType.Boolean && job.Value<bool>("debug"))
            {
                vDebug = true;
            }

           

            var ctx = new TemplateContext();
            ctx.PushGlobal(scriptObject);  
            var template = Template.ParseLiquid(sqlTemplate);
            var finalSql= template.Render(ctx);  

            using (var connection = new SqlConnection(connectionString))
            {
                // The connection opens even in debug mode or for an empty script, so a bad
                // connection string still fails the run.
                connection.Open();

                if (vDebug)
                {
                    logger.Info("Debug Mode Script is not executed, Script: "+finalSql);
                }
                else
                {
                    if (string.IsNullOrEmpty(finalSql))
                    {
                        logger.Info("Skip, Script is empty");
                        return;
                    }

                    using (var cmd = new SqlCommand(finalSql, connection))
                    {
                        cmd.CommandType = CommandType.Text;
                        // The timeout is in seconds, so a script running past 60 seconds fails
                        // with an exception.
                        cmd.CommandTimeout = 60;
                        int result = await cmd.ExecuteNonQueryAsync();
                        logger.Info($"Script executed successfully. Rows affected: {result}");
                    }
                }
            }
        }
    }
}
