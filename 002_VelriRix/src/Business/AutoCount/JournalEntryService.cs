/*
 * JournalEntryLines copies a payload and, on each details line that sends both DR and CR with
 * exactly one of them zero or blank, drops that side. JournalEntryService<T> finds or creates the
 * model to fill: by docNo through retrieveByDocNo when that delegate was given, as new through
 * create when docKey is absent, otherwise by docKey through retrieve. It then writes the one-sided
 * copy onto the model with DocumentSetValueService. ToggleCancel calls the cancel or uncancel
 * delegate. The three-argument constructor leaves cancel, uncancel and retrieveByDocNo null, which
 * turns off the docNo lookup and the toggle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoCount;
using AutoCount.Authentication;
using AutoCount.Document;
using AutoCount.GL.JournalEntry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace VelriRix.Business.AutoCount
{
    /// <summary>
    /// Puts a journal entry's lines on one side each: a line sending both <c>DR</c>
    /// and <c>CR</c>, one of them zero or empty, keeps only the other.
    /// </summary>
    public static class JournalEntryLines
    {
        private static readonly string[] sides = { "DR", "CR" };

       
        /// <summary>
        /// Collapses any `details[]` line carrying both `DR` and `CR` to one per line,
        /// on a copy of the payload - the original stays whole.
        /// </summary>
        public static JObject OneSidePerLine(JObject payload)
        {
            // With no details array, matched in any case, the payload comes back as the same
            // reference, null included, and no copy is made.
            if (!(payload?.GetValue("details", StringComparison.OrdinalIgnoreCase) is JArray))
                return payload;

            JObject clone = (JObject)payload.DeepClone();

            foreach (JObject line in clone.GetValue("details", StringComparison.OrdinalIgnoreCase).OfType<JObject>())
            {
                List<JProperty> sided = line.Properties()
                    .Where(p => sides.Any(side => string.Equals(p.Name, side, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                // A side counts as zero when it reads as 0 or is blank, since a null from
                // PayloadReader.Number becomes 0. For example, {DR: 100, CR: ""} marks only CR.
                // Text that is not a number throws a validation error.
                List<JProperty> zero = sided.Where(p => PayloadReader.Number(line, p.Name).GetValueOrDefault() == 0).ToList();

                // Only one zero side out of two is dropped. Two zeros, or two non-zero values,
                // stay exactly as sent.
                if (sided.Count == 2 && zero.Count == 1)
                    zero[0].Remove();
            }

            return clone;
        }
    }

    /// <summary>
    /// Each document operation is supplied as a delegate, so one class serves any journal model
    /// type T.
    /// </summary>
    public class JournalEntryService<T>
    {
        UserSession userSession;
        Func<T> create;
        Func<long, T> retrieve;
        Func<string, T> retrieveByDocNo;
        Func<long, bool> cancel;
        Func<long, bool> uncancel;

        public JournalEntryService(UserSession userSession, Func<T> create, Func<long, T> retrieve)
        {
            this.userSession = userSession;
            this.create = create;
            this.retrieve = retrieve;
        }

        /// <summary>
        /// The optional delegates default to null, which disables the docNo path and ToggleCancel.
        /// </summary>
        public JournalEntryService(UserSession userSession, Func<T> create, Func<long, T> retrieve, Func<long, bool> cancel, Func<long, bool> uncancel = null, Func<string, T> retrieveByDocNo = null)
        {
            this.userSession = userSession;
            this.create = create;
            this.retrieve = retrieve;
            this.cancel = cancel;
            this.uncancel = uncancel;
            this.retrieveByDocNo = retrieveByDocNo;
        }

        public T UpdateOrCreate(JObject payload)
        {
            T model;

            // The payload indexer is case-sensitive, so only the exact names docNo and docKey are
            // read here. When docNo is used, any docKey is ignored.
            if (!string.IsNullOrEmpty(payload["docNo"]?.ToString()) && retrieveByDocNo != null)
            {
                try
                {
                    model = retrieveByDocNo(payload["docNo"]?.ToString());
                }
                catch (Exception ex)
                {
                    // A not-found exception from the docNo lookup means the entry does not exist
                    // yet, so a new one is made. Any other exception is rethrown.
                    if (ex is JournalEntryRecordNotFoundException)
                    {
                        model = create();
                    }
                    else
                    {
                        throw ex;
                    }
                }

                if (model == null)
                {
                    model = create();
                }
            }
            else if (payload["docKey"] == null || payload["docKey"].Type == JTokenType.Null)
            {
                model = create();
            }
            else
            {
                // docKey must convert to a long. A value that does not convert throws before any
                // lookup.
                model = retrieve(payload.Value<long>("docKey"));

                // Unlike the docNo path, a docKey with no record is an error instead of a signal
                // to create.
                if (model == null)
                {
                    throw new Exception("Record not found. The record might not exist or has been deleted.");
                }
            }

            // The model receives the one-sided copy, and the caller's payload is not modified.
            setValue(model, JournalEntryLines.OneSidePerLine(payload));

            return model;
        }

        void setValue(object domain, JObject payload)
        {
            new DocumentSetValueService().setValue(domain, payload);
        }

        /// <summary>
        /// Flip a journal entry between cancelled and live when the state changes,
        /// provided both the cancel and the uncancel operations were given.
        /// </summary>
        public void ToggleCancel(long docKey, bool currentState, bool toState)
        {
            // When the state is unchanged, neither delegate runs.
            if (currentState == toState)
                return;

            // Both delegates must be present, even though only one of them is called.
            if (cancel != null && uncancel != null)
            {
                if (toState)
                {
                    cancel(docKey);
                }
                else
                {
                    uncancel(docKey);
                }
            }
            else
            {
                // The missing delegates are only logged at Info level, and the caller gets no
                // error.
                LogManager.GetCurrentClassLogger().Info("JournalEntry ToggleCancel failed, Cancel function unset");
            }
        }
    }
}
