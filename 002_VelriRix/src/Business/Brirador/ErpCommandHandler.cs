/*
 * Checks an erp.command body against the connection's write switch, the supported operations, the
 * writable document types and the per-type allowlist, and returns an ErpPlan that ExecuteAsync
 * then runs through AutoCountManager. ExecuteAsync trusts the plan and only checks the deadline
 * and the lock, so Validate must come first. SdkLock is shared with WarmUpOnce and with
 * ErpCheckHandler, so none of them touches the SDK while another holds it. SDK failures are turned
 * into ConnectorExceptions by ErrorMapper.ForErp, and a cancel whose answer has a null docKey
 * becomes notFound.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using VelriRix.Business.AutoCount;
using Newtonsoft.Json.Linq;
using NLog;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// One plan validated, ready to run.
    /// </summary>
    public sealed class ErpPlan
    {
        /// <summary>
        /// One of create, update or cancel, as accepted by Validate.
        /// </summary>
        public string Operation { get; set; }

        /// <summary>
        /// A type listed in AutoCountManager.Documents, with the case Validate was given.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// The body's own model object, not a copy; ExecuteAsync hands it to the manager unchanged.
        /// </summary>
        public JObject Model { get; set; }
    }

    /// <summary>
    /// Owns the bounded erp.command pipeline end to end: validation against
    /// the server-declared policy, one execution at a time, and translation
    /// of AutoCount exceptions into the wire's error vocabulary.
    /// </summary>
    public sealed class ErpCommandHandler
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The SDK is process-global state; one save at a time. Bounded waits
        /// spend the remaining deadline.
        /// </summary>
        public static readonly SemaphoreSlim SdkLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The ordinal comparer makes the check case-sensitive, so "Create" is refused as
        /// unsupported.
        /// </summary>
        static readonly HashSet<string> Operations = new HashSet<string>(StringComparer.Ordinal)
        {
            "create",
            "update",
            "cancel"
        };

        /// <summary>
        /// Compared by exact case in the cancel check, so "DocNo" is refused.
        /// </summary>
        const string CancelDocNo = "docNo";

        /// <summary>
        /// Each account book gets one warm-up attempt; see WarmUpOnce.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> warmedUp = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Opens the AutoCount SDK in the background, once per account book,
        /// so the first write does not pay for it.
        /// </summary>
        /// <remarks>
        /// This skips rather than waits when the SDK is busy, and it never
        /// raises: whatever it misses, the first write does itself.
        /// </remarks>
        public static Task WarmUpOnce(BriradorConnectionConfig connection)
        {
            // A connection without erp.command support gets an already finished task and no
            // warm-up.
            if (connection == null || !connection.SupportsErpCommand) return Task.FromResult(false);

            // The key joins server and database with "|" and ignores case, so "SRV|Book1" and
            // "srv|book1" share one attempt.
            string key = (string)connection.AutoCount["server"] + "|" + (string)connection.AutoCount["database"];
            // The book is marked before the attempt runs, so a warm-up that is skipped or fails is
            // not tried again for that book.
            if (!warmedUp.TryAdd(key, true)) return Task.FromResult(false);

            // Only the AutoCount block, never the whole configuration.
            JObject server = (JObject)connection.AutoCount.DeepClone();

            // The caller may await the returned task or ignore it; no failure comes out of it.
            return Task.Run(async () =>
            {
                // A zero timeout means a busy lock drops the warm-up, and since the key is already
                // added, it is not retried.
                if (!await SdkLock.WaitAsync(0).ConfigureAwait(false)) return;

                Stopwatch timer = Stopwatch.StartNew();
                try
                {
                    AutoCountManager.WarmUp(server);
                    logger.Info("AutoCount: the SDK is ready for "
                                + (string)server["database"]
                                + " (warmed up in " + timer.ElapsedMilliseconds.ToString() + " ms).");
                }
                catch (Exception ex)
                {
                    // Every exception is logged at Info and swallowed; the first write opens the
                    // SDK itself.
                    logger.Info("AutoCount: warming the SDK up for " + (string)server["database"]
                                + " stopped after " + timer.ElapsedMilliseconds.ToString()
                                + " ms (" + ex.GetType().Name + "); the first write does it instead.");
                }
                finally
                {
                    // Reached only after the lock was taken, because the early return comes before
                    // the try.
                    SdkLock.Release();
                }
            });
        }

        /// <summary>
        /// The identity property the command must carry for a document type.
        /// </summary>
        public static string KeyFor(string type)
        {
            // Matching is case-sensitive, so "item" falls through to docKey.
            switch (type)
            {
                case "ARDebtor":
                case "APCreditor":
                case "GLAccount":
                    return "accNo";

                case "Item":
                    return "itemCode";

                default:
                    // Every other type, including any writable document not named above, is
                    // identified by docKey.
                    return "docKey";
            }
        }

        public static ErpPlan Validate(BriradorConnectionConfig connection, JObject body)
        {
            // The write switch is checked only when an AutoCount block exists, and before the
            // body, so even a missing body gets this message.
            if (connection.AutoCount != null && !connection.WritesAllowedHere)
                throw new ConnectorException("policy",
                    "Writing to AutoCount is turned off for this account book on the connector's PC. "
                    + "Its owner can turn it on in the VelriRix window.");

            if (!connection.SupportsErpCommand)
                throw new ConnectorException("policy", "erp.command is not configured for this connection.");

            if (body == null) throw new ConnectorException("validation", "erp.command requires a body.");

            string operation = ReadString(body, "operation");
            if (operation == null || !Operations.Contains(operation))
                throw new ConnectorException("policy", "Operation is not supported (expected create, update or cancel).");

            JObject model = body["model"] as JObject;
            if (model == null) throw new ConnectorException("validation", "erp.command requires 'model'.");

            string type = ReadString(model, "type");
            if (string.IsNullOrEmpty(type)) throw new ConnectorException("validation", "model.type is required.");

            // The writable-types check comes before the allowlist, so an unknown type always gets
            // this message.
            if (!AutoCountManager.Documents.Contains(type))
                throw new ConnectorException("policy", "'" + type + "' is not a document this connector writes to AutoCount.");

            if (!connection.IsOperationAllowed(type, operation))
                throw new ConnectorException("policy",
                    "'" + operation + "' on '" + type + "' is not allowed by this connection's documents allowlist.");

            JObject payload = model["payload"] as JObject;
            if (payload == null) throw new ConnectorException("validation", "model.payload must be an object.");

            // IsTrue accepts true, "true" in any case or padding, and any nonzero integer.
            if (IsTrue(model["deleted"])) throw new ConnectorException("policy", "Deleting is not supported.");

            // Names differing only in case are allowed when their values are deep-equal:
            // "DocNo":"A" with "docNo":"A" passes, "B" with "A" fails.
            var names = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
            foreach (JProperty p in payload.Properties())
            {
                if (names.TryGetValue(p.Name, out JToken prior) && !JToken.DeepEquals(prior, p.Value))
                    throw new ConnectorException("validation", "Payload property '" + p.Name + "' appears twice with different casing and different values.");
                names[p.Name] = p.Value;
            }

            string key = KeyFor(type);
            // Read loosely here to refuse it on create and update; the cancel case below demands a
            // real boolean.
            bool cancelled = IsTrue(model["cancelled"]);

            switch (operation)
            {
                case "create":
                    if (cancelled) throw new ConnectorException("policy", "model.cancelled is only allowed with operation 'cancel'.");
                    // docKey is refused in any casing, but only with a value, so "docKey": null or
                    // "" passes.
                    foreach (JProperty p in payload.Properties())
                        if (string.Equals(p.Name, "docKey", StringComparison.OrdinalIgnoreCase) && HasValue(p.Value))
                            throw new ConnectorException("policy", "create must not carry docKey.");
                    break;

                case "update":
                    if (cancelled) throw new ConnectorException("policy", "model.cancelled is only allowed with operation 'cancel'.");
                    // RequireKey looks the key up by exact case, so "AccNo" does not count as
                    // accNo.
                    RequireKey(payload, key);
                    foreach (JProperty p in payload.Properties())
                        if (string.Equals(p.Name, "details", StringComparison.OrdinalIgnoreCase))
                        {
                            // details is optional, but when present it must be a non-empty list of
                            // objects.
                            JArray lines = p.Value as JArray;
                            if (lines == null)
                                throw new ConnectorException("validation", "update's 'details' must be a list of lines.", "details");
                            if (lines.Count == 0)
                                throw new ConnectorException("validation",
                                    "This change would delete every line of the document, so nothing was saved. Cancel the document instead.",
                                    "details");
                            foreach (JToken line in lines)
                                if (line.Type != JTokenType.Object)
                                    throw new ConnectorException("validation", "update's 'details' must be a list of lines.", "details");
                        }
                    break;

                case "cancel":
                    JToken cancelFlag = model["cancelled"];
                    // The string "true" or the number 1 is not enough here, unlike IsTrue.
                    if (cancelFlag == null || cancelFlag.Type != JTokenType.Boolean || !(bool)cancelFlag)
                        throw new ConnectorException("policy", "cancel requires model.cancelled = true.");
                    RequireKey(payload, key);
                    // Any property besides the exact key and docNo, such as "DocKey", is refused.
                    foreach (JProperty p in payload.Properties())
                        if (p.Name != key && p.Name != CancelDocNo)
                            throw new ConnectorException("policy",
                                "cancel payload may carry only '" + key + "' and an optional 'docNo'.");
                    break;
            }

            return new ErpPlan
            {
                Operation = operation,
                Type = type,
                Model = model
            };
        }

        /// <summary>
        /// Runs one validated plan: one execution at a time (the SDK is
        /// process-global), the bounded wait spends the remaining deadline,
        /// and AutoCount's failures turn up as ConnectorExceptions.
        /// </summary>
        public async Task<JObject> ExecuteAsync(
            BriradorConnectionConfig connection,
            ErpPlan plan,
            DateTime deadlineUtc,
            CancellationToken cancellationToken)
        {
            // Time spent waiting for the SDK is logged apart from the work itself.
            Stopwatch waiting = Stopwatch.StartNew();

            TimeSpan remaining = deadlineUtc - DateTime.UtcNow;
            // Past the deadline there is no wait; cancellation ends the wait with an exception
            // instead of a false result.
            bool acquired = remaining > TimeSpan.Zero && await SdkLock.WaitAsync(remaining, cancellationToken).ConfigureAwait(false);
            if (!acquired)
                throw new ConnectorException("unavailable", "Timed out waiting for the previous AutoCount operation to finish.");

            // Stopped once the lock is held, so the log shows queue time apart from the work.
            waiting.Stop();

            try
            {
                // Checked again because the wait may have used up the budget.
                if (DateTime.UtcNow >= deadlineUtc)
                    throw new ConnectorException("unavailable", "The command expired before it could run.");

                var manager = new AutoCountManager();

                object result;
                try
                {
                    // The AutoCount block is cloned so the manager cannot change the connection's
                    // own copy.
                    result = await manager.Execute((JObject)connection.AutoCount.DeepClone(), plan.Model).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // ForErp hands back a ConnectorException unchanged, so the manager's own typed
                    // errors pass through.
                    throw ErrorMapper.ForErp(ex);
                }
                finally
                {
                    // WaitedMs is the queue every save shares; the timings are
                    // the work inside it.
                    logger.Info("AutoCount " + plan.Type + " " + plan.Operation
                                + ": waited " + waiting.ElapsedMilliseconds.ToString() + " ms for the SDK, "
                                + manager.Timings?.ToString() + ".");
                }

                // A null result becomes an empty object; anything else is serialized with
                // Json.NET's defaults.
                JObject answer = result == null ? new JObject() : JObject.FromObject(result);

                // A null docKey after a cancel is AutoCount's not-found.
                JToken docKey;
                // Only a cancel answer is checked; a null docKey from create or update is returned
                // as it is.
                if (plan.Operation == "cancel"
                    && answer.TryGetValue("docKey", out docKey)
                    && docKey.Type == JTokenType.Null)
                {
                    throw new ConnectorException("notFound", "Document not found.");
                }

                return answer;
            }
            finally
            {
                // Released on every path, including the notFound throw and mapped SDK failures.
                SdkLock.Release();
            }
        }

        static void RequireKey(JObject payload, string key)
        {
            JToken value = payload[key];

            // Missing, JSON null, undefined and whitespace-only strings all count as absent.
            if (!HasValue(value))
                throw new ConnectorException("policy", "Payload must carry '" + key + "'.");

            if (key == "docKey")
            {
                long number;
                // NumberStyles.None accepts only bare digits: "42" passes, while " 42", "-1",
                // "4.2" and strings past long's range fail; an integer token passes whatever its
                // sign.
                bool numeric = value.Type == JTokenType.Integer
                    || (value.Type == JTokenType.String
                        && long.TryParse((string)value, NumberStyles.None, CultureInfo.InvariantCulture, out number));

                if (!numeric)
                    throw new ConnectorException("validation", "docKey must be an integer.");
            }
        }

        static bool HasValue(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return false;

            // A string of only spaces is treated the same as a missing value.
            if (token.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)token))
                return false;

            return true;
        }

        static bool IsTrue(JToken token)
        {
            if (token == null) return false;

            if (token.Type == JTokenType.Boolean) return (bool)token;

            if (token.Type == JTokenType.String)
                return string.Equals(((string)token).Trim(), "true", StringComparison.OrdinalIgnoreCase);

            // Floats are never true: 1.0 is false, while 2 is true and 0 is false.
            return token.Type == JTokenType.Integer && (long)token != 0;
        }

        static string ReadString(JObject source, string property)
        {
            JToken value = source[property];
            // A non-string value reads as null, so "operation": 1 is refused as unsupported.
            return value == null || value.Type != JTokenType.String ? null : (string)value;
        }
    }
}
