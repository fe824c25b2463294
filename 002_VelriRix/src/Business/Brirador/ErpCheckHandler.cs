using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using VelriRix.Business.AutoCount;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// One document type asked about by erp.check, with the operations asked for.
    /// </summary>
    public sealed class CheckedDocument
    {
        public string Type { get; set; }

        public List<string> Operations { get; set; }
    }

    /// <summary>
    /// erp.check: a report on the AutoCount work this PC is set up for.
    /// </summary>
    /// <remarks>
    /// For each document asked about it says whether AutoCount writes it here
    /// and which operations the connection allows; then, when writing is on,
    /// it tries the saved AutoCount sign-in and reports the outcome.
    /// </remarks>
    public sealed class ErpCheckHandler
    {
        public const string Kind = "erp.check";

        public const string MissingSdk  = "AutoCount's own files (AutoCount*.dll) are not with the VelriRix on this PC, so it cannot sign in to AutoCount or write to the book. Reading does not need them.";

        // Bounds only.
        const int MaxDocuments = 64;

        /// <summary>
        /// Returns null when AutoCount accepts the sign-in, otherwise the
        /// reason it did not.
        /// </summary>
        public Func<JObject, string> SignIn { get; set; } = TrySignIn;

        /// <summary>
        /// Reads body.documents into a list. A null body, or documents that is missing or not an
        /// array, gives an empty list and so an empty report. Every entry must be an object with a
        /// non-blank string type, or the whole call fails with validation.
        /// </summary>
        public static List<CheckedDocument> Prepare(JObject body)
        {
            var documents = new List<CheckedDocument>();

            IEnumerable<JToken> entries = (body == null ? null : body["documents"] as JArray) ?? new JArray();
            foreach (JToken entry in entries)
            {
                JObject item = entry as JObject;
                string type = item != null && item["type"] != null && item["type"].Type == JTokenType.String
                    ? (string)item["type"]
                    : null;
                // Past this check item is non-null, because a non-object entry leaves type null
                // and throws here.
                if (string.IsNullOrWhiteSpace(type))
                    throw new ConnectorException("validation", "erp.check: each document names its type.");

                // Case does not matter, and neither does a repeat.
                List<string> operations = (item["operations"] as JArray ?? new JArray()).Where(x => x.Type == JTokenType.String).Select(x => ((string)x).Trim().ToLowerInvariant()).Distinct().ToList();

                // Operations that are not strings are dropped without error. For example,
                // ["Create", " create", 5] becomes ["create"].
                documents.Add(new CheckedDocument
                {
                    Type = type.Trim(),
                    Operations = operations
                });
                // The count is checked after the add, so 64 entries pass and the 65th throws.
                if (documents.Count > MaxDocuments)
                    throw new ConnectorException("validation", "erp.check: at most " + MaxDocuments + " documents.");
            }

            return documents;
        }

        public async Task<JObject> ExecuteAsync(
            BriradorConnectionConfig connection,
            List<CheckedDocument> documents,
            DateTime deadlineUtc,
            CancellationToken cancellationToken)
        {
            // Type is trimmed but keeps its case, while operations are lower-cased; both lookups
            // see that mix. Each operation lands in exactly one of allowed or refused.
            var result = new JObject
            {
                ["writesAllowedHere"] = connection.WritesAllowedHere,
                ["documents"] = new JArray(documents.Select(x => new JObject
                {
                    ["type"]      = x.Type,
                    ["supported"] = AutoCountManager.Documents.Contains(x.Type),
                    ["allowed"]   = new JArray(x.Operations.Where(op => connection.IsOperationAllowed(x.Type, op)).Cast<object>().ToArray()),
                    ["refused"]   = new JArray(x.Operations.Where(op => !connection.IsOperationAllowed(x.Type, op)).Cast<object>().ToArray())
                }).ToArray()),
            };

            // A missing sign-in is reported before the writing switch, so it shows even when
            // writing is off. Neither case touches the lock.
            if (connection.AutoCount == null)
            {
                result["signIn"] = SignInResult(false, "This PC has no AutoCount sign-in for the book: join the connector again with the book's AutoCount user, or enter it in Brirador.");
                return result;
            }
            if (!connection.WritesAllowedHere)
            {
                // ok is null here, meaning the sign-in was not tried rather than failed.
                result["signIn"] = SignInResult(null, "Not tried: writing is turned off for this book in the VelriRix window.");
                return result;
            }

            TimeSpan remaining = deadlineUtc - DateTime.UtcNow;
            // SdkLock is the same semaphore that erp.command saves hold, so a check waits behind a
            // save. With no time left, WaitAsync is never called and the call fails as
            // unavailable. Cancellation surfaces as an OperationCanceledException from WaitAsync.
            bool acquired = remaining > TimeSpan.Zero && await ErpCommandHandler.SdkLock.WaitAsync(remaining, cancellationToken).ConfigureAwait(false);
            if (!acquired)
                throw new ConnectorException("unavailable", "Timed out waiting for the previous AutoCount operation to finish.");

            try
            {
                string user = connection.AutoCount["user"] == null ? null : connection.AutoCount["user"].ToString();
                // A deep copy, so a replaced SignIn cannot change the connection's own AutoCount
                // block.
                string refused = Refusal((JObject)connection.AutoCount.DeepClone());

                result["signIn"] = refused == null
                    ? SignInResult(true, "AutoCount accepted the sign-in of user " + user + ".")
                    : SignInResult(false, refused);
            }
            finally
            {
                // Reached only after the wait succeeded, so each release matches one acquire.
                ErpCommandHandler.SdkLock.Release();
            }

            return result;
        }

        static JObject SignInResult(bool? ok, string message) => new JObject
        {
            ["ok"]      = ok,
            ["message"] = message
        };

        public string Refusal(JObject server)
        {
            // Only a missing SDK becomes MissingSdk. Any other exception from SignIn reaches the
            // caller.
            try { return SignIn(server); }
            catch (Exception ex) when (IsMissingSdk(ex)) { return MissingSdk; }
        }

        /// <returns>True when the SDK loads; false only when its files are
        /// missing. Any other failure is left to the caller.</returns>
        public static bool SdkLoads(out string version)
        {
            version = null;
            try
            {
                version = SdkVersion();
                return true;
            }
            catch (Exception ex) when (IsMissingSdk(ex))
            {
                // version stays null on this path.
                return false;
            }
        }

        /// <remarks>
        /// Kept in its own non-inlined method, so that a missing SDK assembly
        /// fails inside the caller's try instead of before it.
        /// </remarks>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string SdkVersion()
        {
            return FileVersionInfo.GetVersionInfo(typeof(global::AutoCount.Authentication.UserSession).Assembly.Location).FileVersion;
        }

        public static bool IsMissingSdk(Exception ex)
        {
            // Only a missing AutoCount or DevExpress file counts; every other
            // failure has its own answer.
            string name = (ex as System.IO.FileNotFoundException)?.FileName ?? (ex as System.IO.FileLoadException)?.FileName;
            // For example, a FileName of "AutoCount.Data, Version=..." or "DevExpress.Data"
            // counts. A null FileName never does.
            return name != null && (name.StartsWith("AutoCount", StringComparison.OrdinalIgnoreCase)
                                 || name.StartsWith("DevExpress", StringComparison.OrdinalIgnoreCase));
        }

        /// <remarks>
        /// Every connection the sign-in opens is released here.
        /// </remarks>
        static string TrySignIn(JObject server)
        {
            string user = server["user"] == null ? null : server["user"].ToString();
            // Stays null if NewDBSetting throws, so finally releases only a setting that was made.
            global::AutoCount.Data.DBSetting setting = null;
            try
            {
                setting = AutoCountManager.NewDBSetting(
                    server["server"] == null ? null : server["server"].ToString(),
                    server["dbUsername"] == null ? null : server["dbUsername"].ToString(),
                    server["dbPassword"] == null ? null : server["dbPassword"].ToString(),
                    server["database"] == null ? null : server["database"].ToString());

                bool ok = new global::AutoCount.Authentication.UserSession(setting).Login(
                    user,
                    server["password"] == null ? null : server["password"].ToString());
                // A false Login is a refusal, and an exception becomes a failure carrying its
                // message. A missing SDK is let through so that Refusal can answer MissingSdk.
                return ok ? null : "AutoCount refused the sign-in of user " + user + ".";
            }
            catch (Exception ex) when (!IsMissingSdk(ex))
            {
                return "AutoCount could not be signed in to as " + user + ": " + ex.Message;
            }
            finally
            {
                if (setting != null) AutoCountManager.ReleaseConnections(setting);
            }
        }
    }
}
