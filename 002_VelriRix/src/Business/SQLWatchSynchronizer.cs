/*
 * Runs configured SQL "watch" jobs: each job queries a database, compares the rows with the
 * snapshot cached from its previous run and posts any differences as JSON to the job's hook URL.
 * ProcessSQLWatchJobs drives the flow for each job. It resolves the SQL, calls QueryTable, then
 * LoadCache and ComputeDiff (which keys rows through BuildRowKey), and after a successful post
 * calls SaveCache. Snapshots live as one JSON file per job name under a cache folder beside the
 * executable. The job objects passed in are changed in place, because a completed run writes its
 * time into "lastRun". A static semaphore keeps whole batches from overlapping, even across
 * instances.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelriRix.Common;

namespace VelriRix.Business
{
    public class SQLWatchSynchronizer
    {
        private Logger logger = LogManager.GetCurrentClassLogger();

        // Where cached results are stored between runs (next to the executable).
        private static readonly string CacheRoot = Path.Combine(AppContext.BaseDirectory, "cache");

        // Ensures that only one SQLWatch sync job runs at a time
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Jobs come from the "SQLWatch" array of the given object. A failure in one job is logged
        /// and does not stop the jobs after it.
        /// </summary>
        public async Task ProcessSQLWatchJobs(JObject jobsJSON)
        {
            // Concurrent callers wait their turn here rather than being skipped, so a queued batch
            // still runs once the current one releases.
            await _semaphore.WaitAsync();
            try
            {
                var jobs = jobsJSON["SQLWatch"] as JArray;
                if (jobs == null || !jobs.Any())
                {
                    return;
                }

                foreach (JObject job in jobs)
                {
                    try
                    {
                        // Only an explicit JSON boolean false disables a job; a missing flag or a
                        // string such as "false" leaves it enabled.
                        if (job["enabled"] != null && job["enabled"].Type == JTokenType.Boolean && !job.Value<bool>("enabled"))
                        {
                            continue;
                        }

                        var name = job["name"]?.ToString();
                        var isDebug = job.GetBool("debug", false);
                        var lastRun = job.GetDateTime("lastRun", DateTime.MinValue);

                        logger.Debug($"SQLWatch: {name} started");

                        // Interval is in minutes and applies only when it is a JSON integer. For
                        // example, lastRun 10:00, now 10:04 and interval 5 gives diff 4, so the
                        // job is skipped. Without lastRun the value is DateTime.MinValue, so the
                        // job runs at once.
                        if (job["interval"] != null && job["interval"].Type == JTokenType.Integer)
                        {
                            var interval = job.Value<int>("interval");
                            var diff = (DateTime.Now - lastRun).TotalSeconds / 60;
                            if (diff < interval)
                            {
                                continue;
                            }
                        }

                        var connectionString = job["connectionString"]?.ToString();
                        var sql = ResolveSql(job);
                        var hook = job["hook"]?.ToString();
                        // A value such as "Id, Code" becomes ["Id","Code"]. A value with only
                        // commas yields an empty array and falls into the missing-config warning.
                        var keyColumns = job["key"]?.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()).ToArray();

                        if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(sql) || string.IsNullOrEmpty(hook) || keyColumns == null || keyColumns.Length == 0)
                        {
                            logger.Warn($"SQLWatch: {name} missing required config (connectionString, sql/sqlFile, hook, key)");
                            continue;
                        }

                        // 1) Get current data
                        var currentData = await QueryTable(connectionString, sql);

                        // 2) Load from cache
                        var cachedData = LoadCache(name);

                        // A missing or unreadable cache only seeds the snapshot, so rows already
                        // in the table are never reported as added and the hook is not called.
                        if (cachedData == null)
                        {
                            // First run: cache it
                            logger.Info($"SQLWatch: {name} no cache");
                            SaveCache(name, currentData);
                        }
                        else
                        {
                            // 3) Compare
                            var (added, removed, modified) = ComputeDiff(cachedData, currentData, keyColumns);

                            // The new snapshot is saved only after a successful post. If the post
                            // throws, the cache and lastRun stay unchanged, so the next call
                            // reports the same changes again.
                            if (added.Any() || removed.Any() || modified.Any())
                            {
                                var payload = new JObject
                                {
                                    ["added"] = added,
                                    ["removed"] = removed,
                                    ["modified"] = modified
                                };

                                var logLite = job.GetBool("logLite", false);
                                logger.Debug($"SQLWatch: {name} changes detected - added: {added.Count}, removed: {removed.Count}, modified: {modified.Count}");

                                if (!logLite) {
                                    logger.Debug("payload");
                                    logger.Debug(payload.ToString());
                                }

                                // 4) Send
                                using var client = new HttpClient();
                                var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                                using var response = await client.PostAsync(hook, content);
                                var responseText = await response.Content.ReadAsStringAsync();
                                // The throw is caught by the per-job handler below, which skips
                                // SaveCache and the lastRun update for this job only.
                                if (!response.IsSuccessStatusCode)
                                {
                                    logger.Error(responseText);
                                    throw new ApplicationException(responseText);
                                }

                                // 5) Update cache
                                SaveCache(name, currentData);
                            }
                            else
                            {
                                logger.Info($"SQLWatch: {name} no changes detected");
                            }
                        }

                        // In debug mode lastRun is never advanced, so the interval check keeps
                        // using the old time.
                        if (!isDebug)
                        {
                            job["lastRun"] = DateTime.Now;
                        }

                        logger.Debug($"SQLWatch: {name} completed");
                    }
                    catch (Exception ex)
                    {
                        // Logs the error and continues with the next job in the array.
                        logger.Error($"SQLWatch: {job["name"]} error: {ex}");
                    }
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Returns the SQL to run: inline "sql", or the contents of "sqlFile" (path resolved from the job, then next to the executable).
        /// </summary>
        private string ResolveSql(JObject job)
        {
            // sqlFile takes precedence over inline sql. A rooted path is used as is, and a
            // relative one is resolved only against the application base directory.
            var sqlFile = job["sqlFile"]?.ToString();
            if (!string.IsNullOrEmpty(sqlFile))
            {
                var path = Path.IsPathRooted(sqlFile)
                    ? sqlFile
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sqlFile);

                if (!File.Exists(path))
                {
                    logger.Error($"SQLWatch: sqlFile not found: {path}");
                    // Returning null makes the caller log the missing-config warning and skip the
                    // job.
                    return null;
                }

                return File.ReadAllText(path);
            }

            return job["sql"]?.ToString();
        }

        /// <summary>
        /// Opening the connection and executing are synchronous; only the row reads are awaited.
        /// Each row becomes a JObject whose property names are the result-set column names taken
        /// from the schema table.
        /// </summary>
        private async Task<JArray> QueryTable(string connectionString, string sql)
        {
            var data = new JArray();

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    var allColumns = new List<string>();
                    foreach (System.Data.DataRow row in reader.GetSchemaTable().Rows)
                    {
                        allColumns.Add((string)row["ColumnName"]);
                    }
                    while (await reader.ReadAsync())
                    {
                        var rowObject = new JObject();
                        foreach (var col in allColumns)
                        {
                            rowObject[col] = JToken.FromObject(reader[col]);
                        }
                        data.Add(rowObject);
                    }
                }
            }

            return data;
        }

        private string BuildRowKey(JObject row, string[] keyColumns)
        {
            // For key columns Id=5 and Code="A" the key is "5|A". A column absent from the row
            // contributes an empty string.
            return string.Join("|", keyColumns.Select(k => row[k]?.ToString() ?? ""));
        }

        private (JArray added, JArray removed, JArray modified) ComputeDiff(JArray cached, JArray current, string[] keyColumns)
        {
            var added = new JArray();
            var removed = new JArray();
            var modified = new JArray();

            // If old cache is empty, all current data are added
            if (cached == null || !cached.Any())
            {
                foreach (var c in current)
                {
                    added.Add(c);
                }
                return (added, removed, modified);
            }

            // If two rows produce the same key, the later one overwrites the earlier, so only the
            // last row per key takes part in the comparison.
            var cachedDict = new Dictionary<string, JObject>();
            foreach (var row in cached.OfType<JObject>())
            {
                string key = BuildRowKey(row, keyColumns);
                cachedDict[key] = row;
            }

            var currentDict = new Dictionary<string, JObject>();
            foreach (var row in current.OfType<JObject>())
            {
                string key = BuildRowKey(row, keyColumns);
                currentDict[key] = row;
            }

            // Find added
            foreach (var kv in currentDict)
            {
                if (!cachedDict.ContainsKey(kv.Key))
                {
                    added.Add(kv.Value);
                }
            }

            // Find removed
            foreach (var kv in cachedDict)
            {
                if (!currentDict.ContainsKey(kv.Key))
                {
                    removed.Add(kv.Value);
                }
            }

            // Find modified
            foreach (var kv in currentDict)
            {
                if (cachedDict.TryGetValue(kv.Key, out var previousRow))
                {
                    // The comparison covers every column, not only the key columns. A row whose
                    // key is unchanged but whose other values differ is reported with both
                    // versions.
                    if (!JToken.DeepEquals(previousRow, kv.Value))
                    {
                        modified.Add(new JObject
                        {
                            ["previous"] = previousRow,
                            ["current"] = kv.Value
                        });
                    }
                }
            }

            return (added, removed, modified);
        }

        private void SaveCache(string jobName, JArray data)
        {
            // Creates the cache folder on first use.
            if (!Directory.Exists(CacheRoot))
            {
                Directory.CreateDirectory(CacheRoot);
            }
            // The file name comes only from the job name, so jobs with the same name share one
            // snapshot. A job without a name uses "SQLWatch_.json".
            var filePath = Path.Combine(CacheRoot, $"SQLWatch_{jobName}.json");
            File.WriteAllText(filePath, data.ToString());
        }

        private JArray LoadCache(string jobName)
        {
            var filePath = Path.Combine(CacheRoot, $"SQLWatch_{jobName}.json");
            if (!File.Exists(filePath))
            {
                return null;
            }
            try
            {
                var text = File.ReadAllText(filePath);
                // Invalid JSON or a read failure falls through to the catch and returns null. The
                // caller then treats it as a first run and overwrites the file with a fresh
                // snapshot.
                return JArray.Parse(text);
            }
            catch
            {
                return null;
            }
        }
    }
}
