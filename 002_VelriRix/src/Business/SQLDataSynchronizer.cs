/*
 * Runs a batch of configured synchronisation jobs kept in jobs.json beside the executable. Run
 * loads the file and walks the SQLSync array, then the Logic array, then hands the same parsed
 * JObject to SQLWatchSynchronizer. Each job is gated by enabled, a cron schedule or a minute
 * interval, then dispatched by its to or from value to code that calls HTTP hooks, reads SQL
 * Server tables, writes SharePoint or local folders, or submits documents through the account
 * managers. Handlers record progress (lastSync, lastCursor, start, uniqueId, cron.nextRun) on the
 * job object itself, and every SaveJobs call writes that whole tree through a temporary file while
 * keeping a .bak copy that LoadJobs can recover from.
 */
using VelriRix.Business.AutoCount;
using VelriRix.Business.Email;
using VelriRix.Business.LocalFolder;
using VelriRix.Business.SQLAccounting;
using VelriRix.Common;
using VelriRix.Properties;
using VelriRix.Sharepoint;
using MailKit;
using MimeKit;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Fluent;
using Quartz;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace VelriRix.Business
{
    public class SQLDataSynchronizer
    {
        /// <summary>
        /// Strips every run of whitespace, including inner spaces, tabs and newlines, so "C 001 "
        /// becomes "C001". It is used only to build the customer lookup code in processLormeRen.
        /// </summary>
        private static string RemoveSpaces(string input)
        {
            return Regex.Replace(input, @"\s+", "");
        }
        /// <summary>
        /// Resolved against the application base directory rather than the working directory, so
        /// the file is found wherever the process was started from.
        /// </summary>
        private static string JobsFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jobs.json"); }
        }
        /// <summary>
        /// File.Replace in SaveJobs fills this file with the previous primary contents. LoadJobs
        /// reads it when jobs.json is empty or does not parse.
        /// </summary>
        private static string JobsBackupFilePath
        {
            get { return JobsFilePath + ".bak"; }
        }
        /// <summary>
        /// Returns the parsed configuration, preferring jobs.json and falling back to
        /// jobs.json.bak. A missing primary file lands in the catch just like a parse error. A
        /// missing, blank or unparsable backup throws out of this method, and Run's catch logs and
        /// rethrows it, so no job runs against an empty config.
        /// </summary>
        private JObject LoadJobs()
        {
            string primaryPath = JobsFilePath;
            try
            {
                string content = File.ReadAllText(primaryPath);
                // Whitespace-only content counts as empty, which routes it to the backup with its
                // own log entry instead of a parse exception.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    return JObject.Parse(content);
                }
                logger.Error("jobs.json is empty; attempting recovery from backup");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "failed to read/parse jobs.json; attempting recovery from backup");
            }
            // The primary file is unreadable/empty. Do NOT hand back a blank
            // config and let the caller overwrite jobs.json. Fall back to the
            // last known-good write, and if even that is unusable, fail loudly.
            string backupPath = JobsBackupFilePath;
            // When the backup file does not exist, ReadAllText throws FileNotFoundException and
            // the load ends with that exception.
            string backupContent = File.ReadAllText(backupPath);
            if (string.IsNullOrWhiteSpace(backupContent))
            {
                throw new InvalidDataException(
                    "Both jobs.json and its backup are empty/invalid (" + primaryPath + ").");
            }
            // A backup that exists but is not valid JSON throws JsonReaderException here, which
            // also ends the load.
            JObject recovered = JObject.Parse(backupContent);
            logger.Info("recovered jobs configuration from " + backupPath);
            try
            {
                // Restore the primary file so the problem doesn't silently recur.
                SaveJobs(recovered);
            }
            catch (Exception restoreEx)
            {
                logger.Error(restoreEx, "failed to restore jobs.json from backup");
            }
            // The recovered object is returned even when writing it back failed, so this run still
            // works from it in memory.
            return recovered;
        }
        /// <summary>
        /// Persists the whole configuration tree. Null, blank, or non-reparsable content skips the
        /// write with a log entry. Otherwise it writes jobs.json.tmp and swaps it in. It never
        /// throws: after three failed attempts it logs and returns, leaving the caller's in-memory
        /// JObject as the only current copy until a later save succeeds.
        /// </summary>
        private void SaveJobs(JObject jobsJSON)
        {
            if (jobsJSON == null)
            {
                logger.Error("SaveJobs called with null content; skipping write");
                return;
            }
            string content = jobsJSON.ToString();
            if (string.IsNullOrWhiteSpace(content))
            {
                logger.Error("refusing to write empty jobs.json content");
                return;
            }
            // Validate the string actually round-trips as JSON before touching the
            // file -- never overwrite a known-good config with corrupted/truncated
            // output.
            try
            {
                // The reparse guarantees that whatever is written here will pass the JObject.Parse
                // in LoadJobs.
                JObject.Parse(content);
            }
            catch (Exception parseEx)
            {
                logger.Error(parseEx, "refusing to write invalid jobs.json content");
                return;
            }
            string primaryPath = JobsFilePath;
            string tempPath = primaryPath + ".tmp";
            string backupPath = JobsBackupFilePath;
            const int maxAttempts = 3;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // UTF8Encoding(false) writes no byte-order mark, so the file starts directly
                    // with the JSON text.
                    byte[] bytes = new UTF8Encoding(false).GetBytes(content);
                    // FileMode.Create truncates a temp file left by an earlier failed attempt.
                    // FileShare.None keeps other handles off the file while it is written.
                    using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        // Flush(true) also flushes the operating-system buffers, so the bytes are
                        // on disk before the rename makes them the live file.
                        stream.Flush(true);
                    }
                    // File.Replace swaps atomically and keeps a .bak of whatever
                    // was there before, so the next LoadJobs always has something
                    // good to fall back to.
                    if (File.Exists(primaryPath))
                    {
                        // File.Replace needs an existing destination. It moves the current
                        // jobs.json to jobs.json.bak and the temp file into jobs.json.
                        File.Replace(tempPath, primaryPath, backupPath);
                    }
                    else
                    {
                        // On the first save there is no jobs.json and nothing to back up, so a
                        // plain move is used.
                        File.Move(tempPath, primaryPath);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    logger.Error(ex, string.Format("failed to save jobs.json (attempt {0}/{1})", attempt, maxAttempts));
                    // Cleanup is best effort. A failure to delete the temp file is ignored because
                    // FileMode.Create overwrites it on the next attempt.
                    try
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    catch
                    {
                    }
                    if (attempt < maxAttempts)
                    {
                        // Linear back-off: 200 ms after the first failure, 400 ms after the
                        // second, and no wait after the third, which is the last attempt.
                        System.Threading.Thread.Sleep(200 * attempt);
                    }
                }
            }
            logger.Error("giving up persisting jobs.json after retries; in-memory config preserved");
        }
        // Never mutates the caller's shared job.
        private static JObject CloneJobWithDocumentLibrary(JObject job, string documentLibraryName)
        {
            // DeepClone copies nested objects as well. The documentLibraryName override therefore
            // stays on the copy handed to SharePointManager.Upload and never reaches the job that
            // SaveJobs writes out.
            JObject clone = (JObject)job.DeepClone();
            clone["documentLibraryName"] = documentLibraryName;
            return clone;
        }
        /// <summary>
        /// Logger named after the declaring class through GetCurrentClassLogger; every method here
        /// writes to it.
        /// </summary>
        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One pass over all configured work: SQLSync jobs in array order, then Logic entries, then
        /// SQLWatch jobs, saving the tree after each job that changes state. Any exception that
        /// escapes a handler reaches the outer catch, which logs and rethrows it. The remaining
        /// jobs and sections then wait for the next call to Run.
        /// </summary>
        public async Task Run()
        {
            try
            {
                logger.Info(AppDomain.CurrentDomain.BaseDirectory);
                // Parsed once. Every handler mutates this same tree, and each SaveJobs below
                // serialises all of it.
                JObject jobsJSON = LoadJobs();
                // A missing SQLSync key, a non-array value or an empty array all skip straight to
                // the Logic section.
                if(jobsJSON["SQLSync"] is JArray jobs && jobs.Any())
                {
                    foreach (JObject job in jobs)
                    {
                        // Only an explicit boolean false disables a job. A missing enabled key, or
                        // a string "false", leaves the job enabled.
                        if (job["enabled"] != null && job["enabled"].Type == JTokenType.Boolean && !job.Value<Boolean>("enabled"))
                        {
                            continue;
                        }
                        // Debug jobs still do their work but skip several state writes (uniqueId,
                        // archive moves, some lastSync updates, the cron advance), so the same
                        // input is processed again on the next run.
                        bool isDebug = JTokenValueReaders.GetBool(job, "debug", false);
                        // With the DateTime.Now default, a job with no lastSync asks its hook for
                        // changes since the current moment, not its full history. The interval
                        // check below reads lastSync again with a MinValue default.
                        DateTime lastSync = JTokenValueReaders.GetDateTime(job, "lastSync", DateTime.Now);
                        logger.Debug(string.Format("Job: {0} started", job["name"]));

                        JObject cron = job["cron"] as JObject;
                        DateTime? runDue = null;
                        string schedule = null;
                        // Scheduling precedence: a cron object wins over interval. A job with
                        // neither runs on every call to Run.
                        if (cron != null)
                        {
                            schedule = JTokenValueReaders.GetString(cron, "schedule", "");
                            if (string.IsNullOrEmpty(schedule))
                            {
                                logger.Error(string.Format("Job '{0}' has a 'cron' object with no 'schedule'; skipping.", job["name"]));
                                continue;
                            }
                            // A nextRun that is missing, or stored as a string rather than a JSON
                            // date token, is treated as not initialised.
                            if (cron["nextRun"] == null || cron["nextRun"].Type != JTokenType.Date)
                            {
                                try
                                {
                                    // The first due time is computed from now and the job is
                                    // skipped on this tick, so a newly scheduled job waits for its
                                    // first slot instead of running at once. In debug mode nothing
                                    // is stored, so a job with no stored nextRun stops here on
                                    // every tick.
                                    DateTime firstRun = CronScheduleEvaluator.ComputeNextRun(schedule, DateTime.Now);
                                    if (!isDebug)
                                    {
                                        cron["nextRun"] = firstRun;
                                        SaveJobs(jobsJSON);
                                    }
                                    logger.Debug(string.Format("Job '{0}' cron.nextRun initialized to {1:o}.", job["name"], firstRun));
                                    continue;
                                }
                                catch (Exception cronEx)
                                {
                                    logger.Error(cronEx, string.Format("Job '{0}' has an invalid cron.schedule '{1}'; skipping.", job["name"], schedule));
                                    continue;
                                }
                            }
                            // Value<DateTime> is reached only after the check above has confirmed
                            // a Date token.
                            DateTime nextRun = cron.Value<DateTime>("nextRun");
                            if (!CronScheduleEvaluator.IsDue(DateTime.Now, nextRun))
                            {
                                logger.Debug(string.Format("Job '{0}' cron.nextRun {1:o} has not been reached yet; skipping.", job["name"], nextRun));
                                continue;
                            }
                            // Kept so that, after success, the schedule advances from this due
                            // time rather than from the time the run finished.
                            runDue = nextRun;
                        }
                        else if (job["interval"] != null && job["interval"].Type == JTokenType.Integer)
                        {
                            int interval = job.Value<int>("interval");
                            // A job that has never run is due at once.
                            var timeSpan = DateTime.Now - JTokenValueReaders.GetDateTime(job, "lastSync", DateTime.MinValue);
                            // The interval is in minutes. With interval 15 and lastSync 10 minutes
                            // ago, 600 / 60 = 10 < 15 and the job is skipped; at 15 minutes or
                            // more it runs. A non-integer interval is ignored and the job runs on
                            // every call.
                            if (timeSpan.TotalSeconds / 60 < interval)
                            {
                                continue;
                            }
                        }
                        // The email step runs before, and independently of, the to/from dispatch.
                        // A job with an email.imap object fetches mail and then still goes through
                        // one of the branches below.
                        if (job["email"] != null && job["email"].Type == JTokenType.Object && job["email"]["imap"] != null && job["email"]["imap"].Type == JTokenType.Object)
                        {
                            // uniqueId is the retrieval position carried between runs. It starts
                            // at 0 when absent or non-integer and is replaced by whatever Retrieve
                            // returns.
                            int? result = 0;
                            EmailRetriever emailRetriever = new EmailRetriever();
                            JObject emailJobJSON = job["email"]["imap"] as JObject;
                            string key = Settings.Default.Key;
                            string iv = Settings.Default.IV;
                            if(job["uniqueId"] != null && job["uniqueId"].Type == JTokenType.Integer)
                            {
                                result = job.Value<int>("uniqueId");
                            }
                            // The stored IMAP password is decrypted with the key and IV from
                            // application settings just for this call. A missing password passes
                            // null.
                            string decryptedPassword = PasswordProcessor.DecryptPassword(key, iv, emailJobJSON["password"]?.ToString());
                            result = await emailRetriever.Retrieve(emailJobJSON, decryptedPassword, result);
                            if (!isDebug)
                            {
                                job["uniqueId"] = result;
                                SaveJobs(jobsJSON);
                            }
                        }

                        // Dispatch checks "to" first and only then "from", so a job carrying both
                        // is handled by its "to" branch. These "to" comparisons are exact and
                        // case-sensitive.
                        if (((string)job["to"]) == "autocount")
                        {
                            // processSyncLogic sets lastSync on the job itself; this save persists
                            // it with no debug check.
                            await processSyncLogic(job, lastSync);
                            SaveJobs(jobsJSON);
                        }
                        else if (((string)job["to"]) == "sharepoint")
                        {
                            using (SharePointManager sharePointManager = new SharePointManager())
                            {
                                // Flow: post lastSync and companyId to the job's hook, download
                                // each listed file from the connector API, and upload it to
                                // SharePoint. Finally, store the newest attachment lastModified as
                                // lastSync.
                                HttpClient client = new HttpClient();
                                JObject payload = new JObject()
                                 {
                                    {"lastSync", lastSync }, { "company", job["companyId"] }
                                 };

                                HttpResponseMessage resultPayload = await client.PostAsJsonAsync(job["hook"].ToString(), payload);
                                // The body is parsed whatever the status code. results is expected
                                // to be an array, since attachments.Count below is read directly.
                                JObject result = JObject.Parse(await resultPayload.Content.ReadAsStringAsync());
                                JArray attachments = result["results"] as JArray;
                                // Starts at the previous lastSync so lastSync never moves
                                // backwards, even when every attachment is older or undated.
                                DateTime lastModified = lastSync;

                                // A missing pathPrefix defaults to "Brirador", while an explicit
                                // empty string turns the prefix off. For directory "INV-1" the
                                // server-relative path is "Brirador/INV-1".
                                string pathPrefix = job["pathPrefix"]?.ToString() ?? "Brirador";
                                string errorHook = job["errorHook"]?.ToString();

                                logger.Debug("sharepoint: " + attachments.Count);
                                foreach (JObject attachment in attachments)
                                {
                                    try
                                    {
                                        string directory = attachment["directory"]?.ToString();
                                        string serverRelativePath = string.IsNullOrEmpty(pathPrefix) ? directory : pathPrefix + "/" + directory;
                                        string documentLibraryName = attachment["documentLibraryName"]?.ToString();
                                        // The original job is used when the attachment names no
                                        // library. Otherwise a deep copy with documentLibraryName
                                        // replaced goes to Upload.
                                        JObject jobForUpload = string.IsNullOrEmpty(documentLibraryName) ? job : CloneJobWithDocumentLibrary(job, documentLibraryName);

                                        if (attachment["items"] is JArray items)
                                        {
                                            foreach (JObject item in items)
                                            {
                                                if (item["attachments"] is JArray files)
                                                {
                                                    foreach (JObject file in files)
                                                    {
                                                        // file.path is appended to ConnectorApiUrl with no
                                                        // separator added, so the two must join into a
                                                        // complete URL as they are.
                                                        HttpResponseMessage downloadResponse = await client.GetAsync(string.Format("{0}{1}", Settings.Default.ConnectorApiUrl, file["path"]));
                                                        // Each file is buffered whole in memory. The
                                                        // MemoryStream is disposed at the end of each loop
                                                        // iteration, after its upload.
                                                        byte[] content = await downloadResponse.Content.ReadAsByteArrayAsync();
                                                        using MemoryStream stream = new MemoryStream(content);
                                                        sharePointManager.Upload(jobForUpload, serverRelativePath, stream, file["name"]?.ToString());
                                                    }
                                                }
                                            }
                                        }

                                        // An attachment's lastModified counts only after all its
                                        // files have uploaded. One that throws does not raise it,
                                        // though a later successful attachment with a newer date
                                        // can still move lastSync past it.
                                        if (attachment["lastModified"] != null && attachment["lastModified"].Type == JTokenType.Date)
                                        {
                                            DateTime modified = attachment.Value<DateTime>("lastModified");
                                            if (modified > lastModified)
                                            {
                                                lastModified = modified;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error(ex, string.Format("sharepoint upload failed for document {0}", attachment["directory"]));
                                        // With an errorHook, a failed attachment is reported and
                                        // the loop continues. Without one, the exception escapes
                                        // Run: this job's lastSync is not written and later jobs
                                        // wait for the next run.
                                        if (!string.IsNullOrEmpty(errorHook))
                                        {
                                            await ProcessErrorHook(errorHook, ex, attachment);
                                        }
                                        else
                                        {
                                            throw;
                                        }
                                    }
                                }

                                // Written regardless of the debug flag. The newest attachment date
                                // becomes the lower bound the hook receives next time.
                                job["lastSync"] = lastModified;
                                SaveJobs(jobsJSON);
                            }
                        }
                        else if (((string)job["to"]) == "localfolder")
                        {
                            // Same fetch-and-download flow as the SharePoint branch. Here each
                            // file is passed to LocalFolderManager.Write with rootFolder,
                            // directory and file name, and the returned full path is logged.
                            LocalFolderManager localFolderManager = new LocalFolderManager();
                            HttpClient client = new HttpClient();
                            JObject payload = new JObject()
                             {
                                {"lastSync", lastSync }, { "company", job["companyId"] }
                             };

                            HttpResponseMessage resultPayload = await client.PostAsJsonAsync(job["hook"].ToString(), payload);
                            JObject result = JObject.Parse(await resultPayload.Content.ReadAsStringAsync());
                            JArray attachments = result["results"] as JArray;
                            DateTime lastModified = lastSync;

                            // No default here: a missing rootFolder reaches Write as null.
                            string rootFolder = job["rootFolder"]?.ToString();
                            string errorHook = job["errorHook"]?.ToString();

                            logger.Debug("localfolder: " + attachments.Count);
                            foreach (JObject attachment in attachments)
                            {
                                try
                                {
                                    string directory = attachment["directory"]?.ToString();
                                    if (attachment["items"] is JArray items)
                                    {
                                        foreach (JObject item in items)
                                        {
                                            if (item["attachments"] is JArray files)
                                            {
                                                foreach (JObject file in files)
                                                {
                                                    HttpResponseMessage downloadResponse = await client.GetAsync(string.Format("{0}{1}", Settings.Default.ConnectorApiUrl, file["path"]));
                                                    byte[] content = await downloadResponse.Content.ReadAsByteArrayAsync();
                                                    string fileName = file["name"]?.ToString();
                                                    string fullPath = localFolderManager.Write(rootFolder, directory, fileName, content);
                                                    logger.Info("localfolder: synced " + fileName + " to " + fullPath);
                                                }
                                            }
                                        }
                                    }

                                    // Same rule as the SharePoint branch: only attachments written
                                    // without error can raise lastModified.
                                    if (attachment["lastModified"] != null && attachment["lastModified"].Type == JTokenType.Date)
                                    {
                                        DateTime modified = attachment.Value<DateTime>("lastModified");
                                        if (modified > lastModified)
                                        {
                                            lastModified = modified;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(ex, string.Format("localfolder write failed for document {0}", attachment["directory"]));
                                    if (!string.IsNullOrEmpty(errorHook))
                                    {
                                        await ProcessErrorHook(errorHook, ex, attachment);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }

                            job["lastSync"] = lastModified;
                            SaveJobs(jobsJSON);
                        }

                        else if (((string)job["to"]) == "sql")
                        {
                            // processSQLExecution hands all fetched documents to SQLExecuter in
                            // one call, then sets lastSync on the job.
                            await processSQLExecution(job, lastSync);
                            SaveJobs(jobsJSON);
                        }
                        else if (((string)job["to"])?.ToLowerInvariant() == "sqlaccounting".ToLowerInvariant())
                        {
                            // This branch compares "to" case-insensitively, so "SQLAccounting" and
                            // "sqlaccounting" both match. The ?. keeps a job with no "to" from
                            // throwing.
                            await ProcessSyncLogicForSQLAccounting(job, lastSync);
                            SaveJobs(jobsJSON);
                        }
                        else if (((string)job["from"]) == "file")
                        {
                            // working and archive are folders relative to the base directory.
                            // Every file in working is sent, one HTTP post each, in the order
                            // Directory.GetFiles returns them.
                            string[] files = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, job["file"]["working"].ToString()));
                            foreach (string file in files)
                            {
                                logger.Debug(file);
                                string archive = job["file"]["archive"].ToString();

                                var payload = new JObject();
                                var document = new JObject();

                                var fileBytes = File.ReadAllBytes(file);
                                // Body sent to the hook: {"document":{"content":<base64
                                // bytes>,"fileName":<name without folder>}}.
                                document["content"] = Convert.ToBase64String(fileBytes);
                                document["fileName"] = Path.GetFileName(file);

                                payload["document"] = document;

                                using var client = new HttpClient();
                                var data = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                                logger.Debug(payload.ToString());
                                var response = await client.PostAsync(job["hook"]?.ToString(), data);

                                var result = await response.Content.ReadAsStringAsync();
                                // A rejected file throws, leaving it and all files after it in
                                // working for the next run. Files already moved stay archived.
                                if (!response.IsSuccessStatusCode)
                                {
                                    logger.Error(result);
                                    throw new ApplicationException(result);
                                }
                                if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, archive)))
                                {
                                    Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, archive));
                                }
                                // In debug mode files are posted but not moved, so they are sent
                                // again on every run.
                                if (!isDebug)
                                {
                                    // File.Move throws IOException if a file with the same name
                                    // already exists in archive.
                                    File.Move(file, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, archive, Path.GetFileName(file)));
                                }
                            }

                        }
                        else if (((string)job["from"])?.ToLowerInvariant() == "sqlaccounting".ToLowerInvariant())
                        {
                            // Pulls rows through SQLAccountManager.RetrieveTable with the job's
                            // server object and sql, page by page. It starts at lastSync and moves
                            // the start point to each page's reported lastModified until
                            // RetrieveTable reports completion.
                            DateTime currentLastModified = lastSync;
                            logger.Debug(string.Format("SQL Accounting hook {0} start from {1}", job["name"], currentLastModified));
                            bool toContinue = true;
                            while (toContinue)
                            {
                                // A new manager is created for every page. The loop ends only when
                                // RetrieveTable returns isCompleted true.
                                SQLAccountManager sqlAccountManager = new SQLAccountManager();
                                (JArray data, bool isCompleted, DateTime? lastModified) = await sqlAccountManager.RetrieveTable(job["server"] as JObject, job["sql"].ToString(), currentLastModified, job);
                                if (data.Any())
                                {
                                    // jobsJSON is passed so a 410 Gone reply can disable the job
                                    // and persist that at once.
                                    await PostDataToBrirador(job, data, jobsJSON);
                                }
                                else
                                {
                                    logger.Info("no data");
                                }
                                if (lastModified != null)
                                {
                                    currentLastModified = lastModified.Value;
                                    logger.Debug(string.Format("Modified date:{0}", currentLastModified));
                                }
                                if (isCompleted)
                                {
                                    logger.Debug("Loop stopped");
                                    toContinue = false;
                                }
                            }
                            logger.Debug(string.Format("{0} completed", job["name"]));
                            if (!isDebug)
                            {
                                // lastSync moves to the last reported modified date, or stays at
                                // its starting value if no page reported one.
                                job["lastSync"] = currentLastModified;
                                SaveJobs(jobsJSON);
                            }

                            logger.Debug("jobs.json updated");
                        }
                        else
                        {
                            // Fallback for every other job: query SQL Server through
                            // connectionString and post rows to the hook. The handler updates
                            // start, lastCursor and lastSync on the job. This save is skipped for
                            // debug jobs, but the per-page cursor saves inside the handler still
                            // happen.
                            await ProcessSQLFromAutoCount(job, lastSync, jobsJSON);
                            if (!isDebug)
                            {
                                SaveJobs(jobsJSON);
                            }

                            logger.Debug("jobs.json updated");
                        }

                        // Only advance the cron anchor once the job actually completed
                        // successfully. Any earlier `continue` leaves nextRun untouched
                        // so the missed run is retried on the next tick rather than
                        // silently skipped. Skipped for debug runs, matching how every
                        // other state mutation here is treated.
                        if (runDue != null && !isDebug)
                        {
                            // ComputeNextRun is given the due time rather than the current time,
                            // so a late or slow run does not shift the point the next slot is
                            // computed from.
                            try
                            {
                                cron["lastRun"] = DateTime.Now;
                                cron["nextRun"] = CronScheduleEvaluator.ComputeNextRun(schedule, runDue.Value);
                                SaveJobs(jobsJSON);
                            }
                            catch (Exception cronEx)
                            {
                                logger.Error(cronEx, string.Format("Job '{0}' failed to compute the next cron run after success; leaving cron.nextRun unchanged.", job["name"]));
                            }
                        }
                    }
                }

                // Logic entries are gated only by enabled, with no cron or interval check, so each
                // enabled entry runs on every call to Run.
                if (jobsJSON["Logic"] is JArray jobLogics && jobLogics.Any())
                {
                    foreach (JObject jobLogic in jobLogics)
                    {
                        // A missing, non-date or MinValue lastSync means since now, so a new Logic
                        // entry only sees changes made after its first run.
                        DateTime lastSync = DateTime.Now;
                        if (jobLogic["enabled"] != null && jobLogic["enabled"].Type == JTokenType.Boolean && !jobLogic.Value<Boolean>("enabled"))
                        {
                            continue;
                        }
                        if (jobLogic["lastSync"] != null && jobLogic["lastSync"].Type == JTokenType.Date && jobLogic.Value<DateTime>("lastSync") != DateTime.MinValue)
                        {
                            lastSync = jobLogic.Value<DateTime>("lastSync");
                        }
                        // Entries named "lormeren" or "eltalio" take the fixed-hook invoice path
                        // whatever their "to" value is.
                        if(((string)jobLogic["name"]) == "lormeren" || ((string)jobLogic["name"]) == "eltalio")
                        {
                            await processLormeRen(jobLogic, lastSync);
                        }
                        else if ( ((string)jobLogic["to"]) == "sharepoint")
                        {
                            // Same upload flow as the SQLSync SharePoint branch, but nothing here
                            // tracks lastModified or sets lastSync. A Logic SharePoint entry
                            // therefore keeps sending its stored lastSync.
                            using (SharePointManager sharePointManager = new SharePointManager())
                            {
                                HttpClient client = new HttpClient();
                                JObject payload = new JObject()
                                 {
                                    {"lastSync", lastSync }, { "company", jobLogic["companyId"] }
                                 };

                                HttpResponseMessage resultPayload = await client.PostAsJsonAsync(jobLogic["hook"].ToString(), payload);
                                JObject result = JObject.Parse(await resultPayload.Content.ReadAsStringAsync());
                                JArray attachments = result["results"] as JArray;

                                string pathPrefix = jobLogic["pathPrefix"]?.ToString() ?? "Brirador";
                                string errorHook = jobLogic["errorHook"]?.ToString();

                                foreach (JObject attachment in attachments)
                                {
                                    try
                                    {
                                        string directory = attachment["directory"]?.ToString();
                                        string serverRelativePath = string.IsNullOrEmpty(pathPrefix) ? directory : pathPrefix + "/" + directory;
                                        string documentLibraryName = attachment["documentLibraryName"]?.ToString();
                                        JObject jobForUpload = string.IsNullOrEmpty(documentLibraryName) ? jobLogic : CloneJobWithDocumentLibrary(jobLogic, documentLibraryName);

                                        if (attachment["items"] is JArray items)
                                        {
                                            foreach (JObject item in items)
                                            {
                                                if (item["attachments"] is JArray files)
                                                {
                                                    foreach (JObject file in files)
                                                    {
                                                        HttpResponseMessage downloadResponse = await client.GetAsync(string.Format("{0}{1}", Settings.Default.ConnectorApiUrl, file["path"]));
                                                        byte[] content = await downloadResponse.Content.ReadAsByteArrayAsync();
                                                        using MemoryStream stream = new MemoryStream(content);
                                                        sharePointManager.Upload(jobForUpload, serverRelativePath, stream, file["name"]?.ToString());
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error(ex, string.Format("sharepoint upload failed for document {0}", attachment["directory"]));
                                        if (!string.IsNullOrEmpty(errorHook))
                                        {
                                            await ProcessErrorHook(errorHook, ex, attachment);
                                        }
                                        else
                                        {
                                            throw;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Every other Logic entry goes through processSyncLogic, which reads
                            // server, hook and companyId from it.
                            await processSyncLogic(jobLogic, lastSync);
                        }

                        // Saved after every entry; this section does not read the debug flag.
                        SaveJobs(jobsJSON);
                    }
                }
                // The SQLWatch jobs receive the same tree, and the save afterwards persists
                // whatever they changed.
                await new SQLWatchSynchronizer().ProcessSQLWatchJobs(jobsJSON);
                SaveJobs(jobsJSON);
            }
            catch (Exception ex)
            {
                // Logged here once; the exception then still reaches the caller of Run.
                logger.Error(ex);
                throw ex;
            }
        }
        /// <summary>
        /// Sends lastSync and companyId to the hook, then runs every returned document through
        /// SQLExecuter in one call. lastSync is set to the newest LastModified among them. If Run
        /// throws, lastSync is not touched and the same batch is fetched again next time.
        /// </summary>
        private async Task processSQLExecution(JObject job, DateTime lastSync)
        {
            SQLExecuter sqlExecuter = new SQLExecuter(job);
            HttpClient client = new HttpClient();
            JObject payload = new JObject()
            {
                {"lastSync", lastSync }, { "company", job["companyId"] }
            };
            string errorHook = job["errorHook"]?.ToString();
            string callbackHook = job["callBackHook"]?.ToString();

            HttpResponseMessage resultPayload = await client.PostAsJsonAsync(job["hook"].ToString(), payload);
            JObject result = JObject.Parse(await resultPayload.Content.ReadAsStringAsync());
            resultPayload.EnsureSuccessStatusCode();
            DateTime lastModified = lastSync;            
            logger.Info(string.Format("{0} documents(s) found.", (result["results"] as JArray).Count));

            JArray documents = result["results"] as JArray;
            try
            {
                await sqlExecuter.Run(documents);
                logger.Debug(string.Format("sync all {0} document(s)", documents.Count()));
            }
            catch (Exception e)
            {
                throw e;
            }

            // LastModified is read after SQLExecuter ran, so the executer still saw that field on
            // each document. Example: lastSync 09:00 with documents at 08:30 and 09:45 gives
            // lastSync 09:45.
            foreach (JObject document in documents)
            {
                DateTime? modifiedDate = document.Value<DateTime>("LastModified");
                lastModified = modifiedDate > lastModified ? modifiedDate.Value : lastModified;
                document.Remove("LastModified");
            }

            job["lastSync"] = lastModified;

            logger.Info(string.Format("Task: {0} is updated: {1}", job["name"], lastModified));
        }
        /// <summary>
        /// Fetches documents from the job's hook and submits them one at a time through
        /// AutoCountManager.Execute against the job's server object. Each success can be echoed to
        /// callBackHook together with the manager's result; each failure goes to errorHook or ends
        /// the loop. lastSync is set on the object, and saving is left to the caller.
        /// </summary>
        private async Task processSyncLogic(JObject logic, DateTime lastSync)
        {
            AutoCountManager autoCountManager = new AutoCountManager();
            JObject server = logic["server"] as JObject;
            HttpClient httpClient = new HttpClient();
            JObject payload = new JObject()
            {
                {"lastSync", lastSync }, { "company", logic["companyId"] }
            };
            string errorHook = logic["errorHook"]?.ToString();
            string callbackHook = logic["callBackHook"]?.ToString();

            HttpResponseMessage resultPayload = await httpClient.PostAsJsonAsync(logic["hook"].ToString(), payload);
            JObject result = JObject.Parse(await resultPayload.Content.ReadAsStringAsync());
            resultPayload.EnsureSuccessStatusCode();            
            DateTime lastModified = lastSync;
            logger.Info(string.Format("{0} documents(s) found.", (result["results"] as JArray).Count));

            JArray documents = result["results"] as JArray;
            foreach (JObject document in documents)
            {
                try
                {
                    logger.Debug(string.Format("sync document {0}", documents.IndexOf(document)));
                    // LastModified is taken before the submit. With an errorHook, a document that
                    // fails still advances lastSync and is not requested again.
                    DateTime? modifiedDate = document.Value<DateTime>("LastModified");
                    lastModified = modifiedDate > lastModified ? modifiedDate.Value : lastModified;
                    // Removed before Execute, so the submitted document no longer carries that
                    // field.
                    document.Remove("LastModified");

                    logger.Debug("submit document");
                    // JObject.FromObject below needs the result to serialise as a JSON object. A
                    // result that does not throws inside this try and is treated as a failed
                    // document.
                    object autoCountResponse = await autoCountManager.Execute(server, document);
                    if (!String.IsNullOrEmpty(callbackHook))
                    {
                        JObject callbackPayload = new JObject()
                        {
                            { "document", document },
                            { "result", JObject.FromObject(autoCountResponse) }
                        };
                        HttpResponseMessage callbackResponse = await httpClient.PostAsJsonAsync(callbackHook, callbackPayload);
                        // A callback failure is handled like a submit failure, although the
                        // document has already been submitted.
                        callbackResponse.EnsureSuccessStatusCode();
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug(string.Format("{0} {1}", document, logic["db"]));
                    logger.Error(ex);
                    // With an errorHook, the failure is reported and the next document proceeds.
                    // Without one, the exception leaves the method before lastSync is set.
                    if (!string.IsNullOrEmpty(errorHook))
                    {
                        await ProcessErrorHook(errorHook, ex, document);
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }

            logic["lastSync"] = lastModified;

            logger.Info(string.Format("Task: {0} is updated: {1}", logic["name"], lastModified));
        }
        /// <summary>
        /// Same flow, ordering and error handling as processSyncLogic, with
        /// SQLAccountManager.Execute doing the submit.
        /// </summary>
        private async Task ProcessSyncLogicForSQLAccounting(JObject logic, DateTime lastSync)
        {
            SQLAccountManager sqlAccountManager = new SQLAccountManager();
            JObject server = logic["server"] as JObject;
            HttpClient httpClient = new HttpClient();
            JObject payload = new JObject()
            {
                {"lastSync", lastSync }, { "company", logic["companyId"] }
            };
            string errorHook = logic["errorHook"]?.ToString();
            string callbackHook = logic["callBackHook"]?.ToString();

            HttpResponseMessage resultPayload = await httpClient.PostAsJsonAsync(logic["hook"].ToString(), payload);
            JObject result = JObject.Parse(await resultPayload.Content.ReadAsStringAsync());
            resultPayload.EnsureSuccessStatusCode();
            DateTime lastModified = lastSync;
            logger.Info(string.Format("{0} documents(s) found.", (result["results"] as JArray).Count));

            JArray documents = result["results"] as JArray;
            foreach (JObject document in documents)
            {
                try
                {
                    logger.Debug(string.Format("sync document {0}", documents.IndexOf(document)));
                    DateTime? modifiedDate = document.Value<DateTime>("LastModified");
                    lastModified = modifiedDate > lastModified ? modifiedDate.Value : lastModified;
                    document.Remove("LastModified");

                    logger.Debug("submit record");
                    object autoCountResponse = await sqlAccountManager.Execute(server, document);
                    if (!String.IsNullOrEmpty(callbackHook))
                    {
                        JObject callbackPayload = new JObject()
                        {
                            { "document", document },
                            { "result", JObject.FromObject(autoCountResponse) }
                        };
                        HttpResponseMessage callbackResponse = await httpClient.PostAsJsonAsync(callbackHook, callbackPayload);
                        callbackResponse.EnsureSuccessStatusCode();
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug(string.Format("{0} {1}", document, logic["db"]));
                    logger.Error(ex);
                    if (!string.IsNullOrEmpty(errorHook))
                    {
                        await ProcessErrorHook(errorHook, ex, document);
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }

            logic["lastSync"] = lastModified;

            logger.Info(string.Format("Task: {0} is updated: {1}", logic["name"], lastModified));
        }
        /// <summary>
        /// Posts {"document","error"} to errorHook, with a message built from the whole
        /// InnerException chain. Outer "A" wrapping "B" wrapping "C" gives "Error: A\nInner Error:
        /// B\nInner Error: C". A non-success reply rethrows the original exception, so the caller
        /// stops as if no hook were configured.
        /// </summary>
        private async Task ProcessErrorHook(string errorHook, Exception ex, JObject document)
        {
            string errorMessage = "Error: " + ex.Message;
            Exception innerException = ex;
            while (innerException.InnerException != null)
            {
                innerException = innerException.InnerException;
                errorMessage += "\nInner Error: " + innerException.Message;
            }

            JObject payload = new JObject()
            {
                { "document", document },
                { "error", errorMessage }
            };

            HttpResponseMessage response = await new HttpClient().PostAsJsonAsync(errorHook, payload);
            if (!response.IsSuccessStatusCode)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Invoice sync used by the named Logic entries. It reads invoices from a fixed connector
        /// hook, then connects with db and dcf. Each invoice's customer is checked and, if absent,
        /// fetched from a second hook and submitted; then the invoice is submitted. Finally
        /// lastSync is set and the connection logs out. "ADMIN" defaults apply only to the
        /// Connector; the objects passed to the manager carry the raw username and password.
        /// </summary>
        private async Task processLormeRen(JObject logic, DateTime lastSync)
        {
            SQLAccountManager sqlAccountManager = new SQLAccountManager();

            HttpClient client = new HttpClient();
            JObject payload = new JObject()
            {
                {"lastSync", lastSync }, {"company", logic["companyId"] }
            };
            string errorHook = logic["errorHook"]?.ToString();

            // The hook path is fixed rather than read from the entry; only lastSync and companyId
            // vary between entries.
            HttpResponseMessage resultPayload = await client.PostAsJsonAsync(Settings.Default.ConnectorApiUrl + "api/automationHook/hook/21302-Sync", payload);
            JObject result = JObject.Parse(await resultPayload.Content.ReadAsStringAsync());
            DateTime lastModified = lastSync;
            logger.Info(string.Format("{0} invoice(s) found.", (result["results"] as JArray).Count));

            JArray invoices = result["results"] as JArray;

            // The Connector and its Kill call run only when there are invoices to submit. The
            // logout at the end runs either way.
            if (invoices.Any())
            {
                Connector sqlAccountConnection = new Connector(logic["db"].ToString(), logic["dcf"].ToString(),
                    logic["username"]?.ToString() ?? "ADMIN",
                    logic["password"]?.ToString() ?? "ADMIN");
                logger.Info(string.Format("login app for job '{0}' (db={1})", logic["name"], logic["db"]));
                sqlAccountConnection.Kill(); // Kill all existing sessions
            }

            foreach (JObject invoice in invoices)
            {
                try
                {
                    logger.Debug(string.Format("sync invoivce {0} for job '{1}' (db={2})", invoices.IndexOf(invoice),
                        logic["name"], logic["db"]));
                    // Same ordering as processSyncLogic: LastModified is read and removed before
                    // any submit.
                    DateTime? modifiedDate = invoice.Value<DateTime>("LastModified");
                    lastModified = modifiedDate > lastModified ? modifiedDate.Value : lastModified;
                    invoice.Remove("LastModified");

                    // Existence is checked with CODE exactly as given, spaces included. The lookup
                    // below strips all whitespace from it first.
                    bool exists = await sqlAccountManager.CheckExists(new JObject()
                        {
                            {"db", logic["db"] },
                            {"dcf", logic["dcf"] },
                            {"username", logic["username"] },
                            {"password", logic["password"] }
                        }, new JObject()
                        {
                            {"CODE", invoice["CODE"]},
                            {"type", "AR_CUSTOMER"}
                        });

                    logger.Debug(string.Format("exists: {0}", exists));

                    if (!exists)
                    {
                        JObject customerFilter = new JObject
                        {
                            {"code", RemoveSpaces(invoice["CODE"].ToString())}
                        };

                        logger.Debug(string.Format("find customer {0}", customerFilter));
                        HttpResponseMessage customerPayload = await client.PostAsJsonAsync(Settings.Default.ConnectorApiUrl + "api/automationHook/hook/21754-Sync", customerFilter);
                        string customerResult = await customerPayload.Content.ReadAsStringAsync();
                        JObject customer = JObject.Parse(customerResult)["result"] as JObject;

                        logger.Debug("submit customer");
                        // The customer is submitted before the invoice. A failure there skips this
                        // invoice through the outer catch.
                        try
                        {
                            await sqlAccountManager.ExecuteOld(new JObject()
                        {
                            {"db", logic["db"] },
                            {"dcf", logic["dcf"] },
                            {"username", logic["username"] },
                            {"password", logic["password"] }
                        }, customer);
                            logger.Debug("submit customer done");
                        }
                        catch (Exception e)
                        {
                            logger.Debug(string.Format("{0}", customer));
                            logger.Error(e);
                            throw e;
                        }
                    }
                    logger.Debug("submit invoice");
                    await sqlAccountManager.ExecuteOld(new JObject()
                        {
                            {"db", logic["db"] },
                            {"dcf", logic["dcf"] },
                            {"username", logic["username"] },
                            {"password", logic["password"] }
                        }, invoice);
                }
                catch(Exception ex)
                {
                    logger.Debug(string.Format("{0} {1}", invoice, logic["db"]));
                    logger.Error(ex);

                    // Unlike ProcessErrorHook, only the first inner exception's message is added
                    // here.
                    if (!string.IsNullOrEmpty(errorHook))
                    {
                        string errorMessage = "Error: " + ex.Message;
                        if (ex.InnerException != null)
                        {
                            errorMessage += "\nInner Error: " + ex.InnerException.Message;
                        }
                        JObject errorPayload = new JObject()
                        {
                            { "document", invoice },
                            { "error", errorMessage }
                        };
                        HttpResponseMessage errorResponse = await client.PostAsJsonAsync(errorHook, errorPayload);
                        if (!errorResponse.IsSuccessStatusCode)
                        {
                            throw ex;
                        }
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }

            // Set after the loop, so any rethrow above leaves lastSync unchanged and the whole
            // batch is fetched again.
            logic["lastSync"] = lastModified;

            logger.Info(string.Format("Task: {0} is updated: {1}", logic["name"], lastModified));
            // A new Connector with the same credentials is built just to log out. This runs even
            // when the invoice list was empty.
            Connector connector = new Connector(logic["db"].ToString(), logic["dcf"].ToString(),
                    logic["username"]?.ToString() ?? "ADMIN",
                    logic["password"]?.ToString() ?? "ADMIN");
            connector.Logout();
            logger.Info("Logout");
        }
        private async Task ProcessSQLFromAutoCount(JObject job, DateTime lastSync, JObject jobsJSON = null)
        {
            bool isDebug = JTokenValueReaders.GetBool(job, "debug", false);
            bool sendOnlyWhenDifferent = JTokenValueReaders.GetBool(job, "sendOnlyWhenDifferent", false);
            string connectionString = job["connectionString"]?.ToString();
            DateTime currentLastModified = lastSync;
            logger.Debug(string.Format("SQL hook {0} start from {1}", job["name"], currentLastModified));
            bool toContinue = true;
            while (toContinue)
            {
                string fetchSyncItemHoook = JTokenValueReaders.GetString(job, "queryPayloadHook", "");
                var result = new JObject();
                (JArray data, bool isCompleted, DateTime? lastModified) = await RetrieveTableWithQueryPayloadOrLastModified(job, connectionString, currentLastModified);
                if (data.Any())
                {
                    await AttachAutoCountDocument(job, data);
                    await PostDataToBrirador(job, data, jobsJSON);
                }
                else
                {
                    // Without a cursor, an empty page means integer paging ran past the end, so
                    // start returns to 0 for the next run. In cursor mode the loop simply stops.
                    if (string.IsNullOrEmpty(job["cursorKey"]?.ToString())) job["start"] = 0;
                    else isCompleted = true;
                    logger.Info("no data");
                }
                // In query-payload mode lastModified is null, so currentLastModified keeps its
                // starting value.
                if (lastModified != null)
                {
                    currentLastModified = lastModified.Value;
                    logger.Debug(string.Format("Modified date:{0}", currentLastModified));
                }

                // Store lastCursor immediately after each page to ensure data persistence
                if (!string.IsNullOrEmpty(job["cursorKey"]?.ToString()) && job["lastCursor"] != null && jobsJSON != null)
                {
                    // Runs whatever the debug flag is, so a debug run still moves lastCursor on
                    // disk page by page.
                    SaveJobs(jobsJSON);
                    logger.Debug(string.Format("jobs.json updated with cursor {0}", job["lastCursor"]));
                }

                if (isCompleted)
                {
                    logger.Debug("Loop stopped");
                    toContinue = false;
                }
            }

            // Reset the cursor so the next scheduled run does not resume from a stale position
            if (!string.IsNullOrEmpty(job["cursorKey"]?.ToString()))
            {
                // Cleared only in memory. The caller's SaveJobs persists it, and Run skips that
                // save for debug jobs.
                job["lastCursor"] = null;
                logger.Debug("Cursor reset for next scheduled run");
            }

            if (!isDebug)
            {
                // In debug mode lastSync is left alone, so the next run repeats the same date
                // range.
                job["lastSync"] = currentLastModified;
            }
            logger.Debug(string.Format("{0} completed", job["name"]));
        }
        /// <summary>
        /// Posts {"list": data} to the job's hook. data must be non-empty, since First() below
        /// throws on an empty array; both callers check data.Any() first. With
        /// sendOnlyWhenDifferent an unchanged list is skipped, and only accepted sends refresh the
        /// cache.
        /// </summary>
        private async Task PostDataToBrirador(JObject job, JArray data, JObject jobsJSON)
        {
            using HttpClient client = new HttpClient();
            bool sendOnlyWhenDifferent = JTokenValueReaders.GetBool(job, "sendOnlyWhenDifferent", false);
            var input = new JObject();
            input["list"] = data;
            var shouldSend = true;

            if (sendOnlyWhenDifferent)
            {
                shouldSend = IsDifferentWithCache(job["name"].ToString(), input);
            }

            if (shouldSend)
            {
                // Uses the first column name of the first row to log one identifying value per
                // row.
                var firstProperty = data.OfType<JObject>().First().Properties().First();
                logger.Debug(string.Format("count: {0}, {1}", data.Count, string.Join(",", data.Select(x => x[firstProperty.Name]))));
                // The full payload is logged unless logLite is the boolean true.
                if (job["logLite"]?.Type != JTokenType.Boolean || !job.Value<bool>("logLite"))
                {
                    logger.Debug("payload");
                    logger.Debug(input.ToString());
                }
                var content = new StringContent(input.ToString(), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(job["hook"]?.ToString(), content);
                string result = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // 410 Gone disables the job and, when jobsJSON is available, persists that
                    // immediately before throwing. The job then stays off on later runs.
                    if (response.StatusCode == System.Net.HttpStatusCode.Gone)
                    {
                        job["enabled"] = false;
                        if (jobsJSON != null) SaveJobs(jobsJSON);
                    }
                    logger.Error(result);
                    throw new ApplicationException(result);
                }
                else
                {
                    // The cache is refreshed only after the hook accepted the list, so a rejected
                    // send goes out again on the next run.
                    if (sendOnlyWhenDifferent) SaveCache(job["name"].ToString(), input);
                    // Only advance "start" when the job uses integer pagination.
                    // Jobs that rely solely on lastCursor (cursorKey) must NOT have the
                    // file-level "start" field modified.
                    if (job["start"]?.Type == JTokenType.Integer)
                    {
                        // Example: start 200 with pageSize 100 becomes 300 after this post. Both
                        // values must be integers, or start is left as it is.
                        if (job["pageSize"]?.Type == JTokenType.Integer)
                        {
                            job["start"] = job.Value<int>("start") + job.Value<int>("pageSize");
                        }
                    }
                }
            }
            else
            {
                logger.Info("Skip, no data changes");
            }
        }

        /// <summary>
        /// Chooses the retrieval mode. Without queryPayloadHook, rows are selected by lastSync,
        /// integer paging or cursor. With it, the hook supplies one item whose payload fills the
        /// query parameters. An empty or non-object reply returns an empty, completed result with
        /// lastModified unchanged.
        /// </summary>
        private async Task<(JArray data, bool isCompleted, DateTime? lastModified)> RetrieveTableWithQueryPayloadOrLastModified(JObject job, string connectionString, DateTime lastModified)
        {
            string fetchSyncItemHook = JTokenValueReaders.GetString(job, "queryPayloadHook", "");
            string sqlSync = ResolveSql(job);
            if (string.IsNullOrEmpty(fetchSyncItemHook))
            {
                return await retrieveTable(connectionString, sqlSync, lastModified, job);
            }
            else
            {
                var itemToBeSync = await GetItemToBeSync(fetchSyncItemHook);
                if (itemToBeSync.Type != JTokenType.Object || !itemToBeSync.HasValues)
                {
                    return (new JArray(), true, lastModified);
                }
                else
                {
                    return await retrieveTable(connectionString, sqlSync, itemToBeSync, job);
                }
            }
        }

        // SQL comes either from an ordinary file (sqlFile, resolved against the
        // base directory) or inline (sql). sqlFile takes precedence when both are
        // set.
        private string ResolveSql(JObject job)
        {
            string sqlFile = job["sqlFile"]?.ToString();
            if (!string.IsNullOrEmpty(sqlFile))
            {
                // A rooted path is used as it is; a relative one is joined to the base directory.
                // "queries\\sales.sql" thus reads from a queries folder beside the executable.
                string path = Path.IsPathRooted(sqlFile) ? sqlFile : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sqlFile);
                if (!File.Exists(path))
                {
                    logger.Error("sqlFile not found: " + path);
                    // A missing file logs an error and yields null; it does not fall back to the
                    // inline sql.
                    return null;
                }
                return File.ReadAllText(path);
            }
            return job["sql"]?.ToString();
        }

        /// <summary>
        /// Adds a base64 "document" field to every row when the job has a document object and the
        /// first row has an integer DocKey. Only the first row is checked. Each row is then
        /// rendered as "invoice" with the job's template and its own DocKey.
        /// </summary>
        private async Task AttachAutoCountDocument(JObject job, JArray data)
        {
            if (!(job["document"]?.Type == JTokenType.Object)) return;
            if (!(data.Count != 0 && data[0]["DocKey"] is JToken docKey && docKey.Type == JTokenType.Integer)) return;

            string template = job["document"]["template"]?.ToString();
            AutoCountManager autocountManager = new AutoCountManager();
            // Loop through each row and generate the document for its DocKey
            foreach (JObject item in data)
            {
                byte[] fileByte = await autocountManager.Document(job["server"] as JObject, item.Value<long>("DocKey"), "invoice", template, "Documents");
                item["document"] = Convert.ToBase64String(fileByte);
            }
        }

        /// <summary>
        /// Stores the last accepted payload as cache/&lt;job name&gt;.json under the base
        /// directory. The job name is used unchanged as the file name, so names must be valid file
        /// names and distinct between jobs.
        /// </summary>
        private void SaveCache(string name, JObject result)
        {
            string basePath = Path.Combine(AppContext.BaseDirectory, "cache");

            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }

            string fileName = name + ".json";
            File.WriteAllText(Path.Combine(basePath, fileName), result.ToString());
        }

        /// <summary>
        /// No cache file counts as different, so the first send always goes out. Both lists are
        /// sorted by DocKey and then deep-compared, so [{DocKey:2},{DocKey:1}] equals a cached
        /// [{DocKey:1},{DocKey:2}]. Any changed field value counts as different.
        /// </summary>
        private bool IsDifferentWithCache(string name, JObject result)
        {
            string basePath = Path.Combine(AppContext.BaseDirectory, "cache");
            string fileName = name + ".json";
            string fullPath = Path.Combine(basePath, fileName);

            if (!File.Exists(fullPath))
            {
                return true;
            }

            string cachedJson = File.ReadAllText(fullPath);

            // A cache file that is not valid JSON throws here, and the exception leaves
            // PostDataToBrirador before anything is sent.
            JObject cached = JObject.Parse(cachedJson);

            if (cached == null || result == null)
            {
                return true;
            }
            var cachedList = Normalize(cached["list"] as JArray);
            var resultList = Normalize(result["list"] as JArray);
            return !JToken.DeepEquals(cachedList, resultList);
        }

        /// <summary>
        /// Sorts by DocKey as a string, so 10 sorts before 9; both sides use the same key, which is
        /// all the comparison needs. Non-object entries are dropped. Rows with equal or missing
        /// DocKey keep their original order, so reordering among them still reads as a change.
        /// </summary>
        private JArray Normalize(JArray array)
        {
            return new JArray(
                array.OfType<JObject>()
                     .OrderBy(x => x["DocKey"]?.ToString())
            );
        }

        private async Task<(JArray data, bool isCompleted, DateTime? lastModifiedDate)> retrieveTable(string connectionString, string sqlSync, DateTime lastSync, JObject job)
        {
            try
            {
                DateTime? lastModified = null;

                JArray data = new JArray();

                string cursorKey = job["cursorKey"]?.ToString();

                bool isCompleted;

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    if (job["start"]?.Type == JTokenType.Integer && job["pageSize"]?.Type == JTokenType.Integer)
                    {
                        // The SQL text uses {0} for start and {1} for pageSize. With start 200 and
                        // pageSize 100, "OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY" becomes "OFFSET
                        // 200 ROWS FETCH NEXT 100 ROWS ONLY". Any other braces in the SQL are read
                        // as format items too.
                        sqlSync = string.Format(sqlSync, job["start"], job["pageSize"]);
                    }

                    using (SqlCommand command = new SqlCommand(sqlSync, connection))
                    {
                        if (job["start"]?.Type == JTokenType.Integer && job["pageSize"]?.Type == JTokenType.Integer)
                        {
                            // nothing to do if the sql script has the start and pageSize in it
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(cursorKey))
                            {
                                // A missing or JSON-null lastCursor is sent as SQL NULL, which is
                                // what the first page of a cursor run receives.
                                object cursorValue = job["lastCursor"] == null || job["lastCursor"].Type == JTokenType.Null ? (object)DBNull.Value : job["lastCursor"].ToObject<object>();
                                command.Parameters.AddWithValue("@cursor", cursorValue);
                                command.Parameters.AddWithValue("@date", lastSync);
                                // pageSize defaults to 100 when missing or non-integer. The
                                // completion check below uses the same default, and the two have
                                // to agree.
                                command.Parameters.AddWithValue("@pageSize", job["pageSize"]?.Type == JTokenType.Integer ? job.Value<int>("pageSize") : 100);
                            }
                            else
                            {
                                command.Parameters.AddWithValue("@date", lastSync);
                            }
                        }

                        List<string> allColumns = new List<string>();

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            // Column names come from the result schema, so the JSON keys match the
                            // SELECT's column names or aliases exactly, including LastModified.
                            DataTable schemaTable = reader.GetSchemaTable();
                            foreach (DataRow row in schemaTable.Rows)
                            {
                                string columnName = (string)row["ColumnName"];
                                allColumns.Add(columnName);
                            }

                            string concated = $"{string.Join(",", allColumns)}";

                            while (await reader.ReadAsync())
                            {
                                JObject row = new JObject();

                                foreach (string columnName in allColumns)
                                {
                                    row[columnName] = JToken.FromObject(reader[columnName]);

                                    // Only a column named exactly LastModified feeds the returned
                                    // date. The maximum over all rows is kept, and if no row has
                                    // the column the result stays null.
                                    if (columnName == "LastModified")
                                    {
                                        DateTime rowModified = Convert.ToDateTime(reader[columnName]);

                                        lastModified = lastModified == null || rowModified > lastModified
                                            ? rowModified
                                            : lastModified;
                                    }
                                }
                                data.Add(row);
                            }
                        }
                    }

                    // Non-cursor modes always finish after one query, so the caller's loop runs
                    // once per Run.
                    isCompleted = true;
                    if (!string.IsNullOrEmpty(cursorKey) && data.Count > 0)
                    {
                        var lastRow = data.Last as JObject;
                        if (lastRow != null && lastRow[cursorKey] != null)
                        {
                            // The cursor is the cursorKey column of the last row read. The SQL
                            // must order rows by that column for the next page to continue after
                            // it.
                            job["lastCursor"] = lastRow[cursorKey];
                            logger.Debug(string.Format("Cursor updated: {0} = {1}", cursorKey, job["lastCursor"]));
                        }
                        // A full page means more rows may follow. With pageSize 100, 100 rows
                        // keeps the loop going and 37 rows ends it.
                        isCompleted = data.Count < (job["pageSize"]?.Type == JTokenType.Integer ? job.Value<int>("pageSize") : 100);
                    }
                }

                // When a cursor run completes, the returned date is replaced by lastSync advanced
                // in whole intervals. lastSync 08:00, interval 15 and now 08:40 gives floor(40 /
                // 15) = 2, so 08:30. An interval of 0 or less, or a lastSync in the future, leaves
                // the row-derived date.
                if (!string.IsNullOrEmpty(cursorKey) && isCompleted)
                {
                    int interval = job.Value<int>("interval");
                    if (interval > 0)
                    {
                        double elapsedMinutes = (DateTime.Now - lastSync).TotalMinutes;
                        if (elapsedMinutes >= 0)
                        {
                            long completedIntervals = (long)Math.Floor(elapsedMinutes / interval);
                            lastModified = lastSync.AddMinutes(completedIntervals * interval);
                        }
                    }
                }

                return (data, isCompleted, lastModified);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }
        /// <summary>
        /// Runs the SQL once with parameters taken from the fetched item. It returns all rows as a
        /// completed result with no date, so the caller's lastSync does not move.
        /// </summary>
        private async Task<(JArray data, bool isCompleted, DateTime? lastModifiedDate)> retrieveTable(string connectionString, string sqlSync, JObject itemToBeSync, JObject job)
        {
            try
            {                
                JArray data = new JArray();

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(sqlSync, connection))
                    {
                        // Each string of the payload is the value of the query's parameter of its name.
                        if (itemToBeSync["payload"].Type == JTokenType.Object && itemToBeSync["payload"].HasValues)
                        {
                            foreach (JProperty property in (itemToBeSync["payload"] as JObject).Properties())
                            {
                                if (property.Value.Type == JTokenType.String)
                                {
                                    // Non-string payload values are skipped. A number or boolean
                                    // in the payload therefore adds no parameter.
                                    command.Parameters.AddWithValue("@" + property.Name, property.Value.ToString());
                                }
                            }
                        }

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            DataTable schemaTable = reader.GetSchemaTable();

                            List<string> allColumns = new List<string>();

                            foreach (DataRow row in schemaTable.Rows)
                            {
                                string columnName = (string)row["ColumnName"];
                                allColumns.Add(columnName);
                            }

                            while (await reader.ReadAsync())
                            {
                                JObject row = new JObject();

                                foreach (string columnName in allColumns)
                                {
                                    row[columnName] = JToken.FromObject(reader[columnName]);
                                }
                                data.Add(row);
                            }
                        }
                    }
                }

                return (data, true, null);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Asks the hook which item to sync by posting an empty JSON object, and returns the parsed
        /// reply. The caller reads that reply's payload object.
        /// </summary>
        private async Task<JObject> GetItemToBeSync(string fetchSyncItemHook)
        {
            HttpClient client = new HttpClient();

            HttpResponseMessage resultPayload = await client.PostAsJsonAsync(fetchSyncItemHook, new JObject());
            JObject result = JObject.Parse(await resultPayload.Content.ReadAsStringAsync());

            resultPayload.EnsureSuccessStatusCode();
            return result;
        }
    }
}
