/*
 * Checks the SharePoint connection of one job defined in jobs.json. GetTestConnection looks up the
 * job by name in the SQLSync and Logic arrays, requiring its to field to be sharepoint. It then
 * passes the job to SharePointManager.TestConnection and returns the result's success flag, auth
 * mode, message and granted app roles. A successful test answers 200 with that object; a failed
 * one answers 400 with the same object as JSON text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using VelriRix.Sharepoint;
using Newtonsoft.Json.Linq;

namespace VelriRix.HttpListeners
{
    /// <summary>
    /// Tests the SharePoint connection of a job configured in jobs.json.
    /// </summary>
    [RoutePrefix("api/SharePointTest")]
    public class SharePointTestController : ApiController
    {
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The path is resolved against the application base directory, not the working directory,
        /// and the file is reread on every request.
        /// </summary>
        private static string JobsFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jobs.json"); }
        }

        /// <summary>
        /// A jobs.json that cannot be read or parsed yields 400 with the error message; a valid
        /// file without a matching job yields 404.
        /// </summary>
        [Route("TestConnection/{jobName}")]
        public async Task<object> GetTestConnection(string jobName)
        {
            JObject job;
            try
            {
                job = FindSharePointJob(jobName);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "failed to read jobs.json while testing SharePoint connection");
                return BadRequest("Failed to read jobs.json: " + ex.Message);
            }

            if (job == null)
            {
                return NotFound();
            }

            // The manager is disposed when the request finishes, whatever the test result.
            using (var manager = new SharePointManager())
            {
                var result = manager.TestConnection(job);
                var response = new
                {
                    success = result.Success,
                    authMode = result.AuthMode,
                    message = result.Message,
                    grantedAppRoles = result.GrantedAppRoles
                };

                if (result.Success)
                {
                    return Ok(response);
                }

                // BadRequest takes a string here, so the response object is serialized to JSON
                // text first.
                return BadRequest(JObject.FromObject(response).ToString());
            }
        }

        /// <summary>
        /// The job name is matched case-insensitively, but to must equal sharepoint exactly.
        /// SQLSync entries are searched before Logic ones, so on a duplicate name the SQLSync job
        /// wins. Missing arrays and entries that are not objects are skipped.
        /// </summary>
        private JObject FindSharePointJob(string jobName)
        {
            var json = JObject.Parse(File.ReadAllText(JobsFilePath));
            var jobs = new System.Collections.Generic.List<JObject>();
            var sqlSync = json["SQLSync"] as JArray;
            if (sqlSync != null)
            {
                jobs.AddRange(sqlSync.OfType<JObject>());
            }

            var logicJobs = json["Logic"] as JArray;
            if (logicJobs != null)
            {
                jobs.AddRange(logicJobs.OfType<JObject>());
            }

            return jobs.FirstOrDefault(j =>
                string.Equals(j["name"]?.ToString(), jobName, StringComparison.OrdinalIgnoreCase) &&
                j["to"]?.ToString() == "sharepoint");
        }
    }
}
