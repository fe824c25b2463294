/*
 * Builds cash book documents of type T from JSON payloads and toggles their cancelled state
 * through caller-supplied delegates. UpdateOrCreate chooses an existing or new document from the
 * payload's docNo or docKey and passes it to SetValue. setCancel must run before ToggleCancel can
 * reach a document.
 */
using AutoCount.Accounting;
using AutoCount.Accounting.DatasetValidator;
using AutoCount.Accounting.DocumentSystem;
using AutoCount.ARAP.ARInvoice;
using AutoCount.Authentication;
using AutoCount.GL;
using AutoCount.GL.CashBook;
using Newtonsoft.Json.Linq;
using NLog;
using System;

namespace VelriRix.Business.AutoCount {
    public class CashBookService<T> : DocumentService<T> {

        private Logger logger = LogManager.GetCurrentClassLogger();
        private Func<CashBookType, T> create;

        /// <summary>
        /// Cancel and uncancel callbacks take a document key and stay null until setCancel runs;
        /// ToggleCancel ignores their bool results.
        /// </summary>
        private Func<long, bool> cancel_boolAction;
        private Func<long, bool> uncancel_boolAction;

        public CashBookService(UserSession userSession, Func<CashBookType, T> create, Func<long, T> retrieve,
            Func<string, T> retrieveByDocNo = null) {
            this.create = create;
            this.retrieve = retrieve;
            this.userSession = userSession;
            this.retrieveByDocNo = retrieveByDocNo;

        }

        /// <summary>
        /// Creating a document needs a CashBookType, so callers must use the two-argument overload.
        /// </summary>
        public T UpdateOrCreate(JObject payload) {
            throw new NotSupportedException("UpdateOrCreate is not supported in CashBookService");
        }

        public T UpdateOrCreate(JObject payload, CashBookType type ) {

            T doc;
            string docNo = payload.Value<string>("docNo");
            var docKey = payload["docKey"];
            // docNo takes precedence over docKey: when both are present and a docNo lookup exists,
            // docKey is ignored, and an unknown docNo yields a new document instead of an error.
            if(!string.IsNullOrEmpty(docNo) && retrieveByDocNo != null) {
                logger.Debug("retrieve document " + docNo);
                doc = retrieveByDocNo(docNo);
                if(doc == null) {
                    logger.Debug("create document");
                    doc = create(type);
                }
            }
            else if(docKey == null || docKey.Type == JTokenType.Null || docKey.ToString() == "") {
                logger.Debug("create document");
                doc = create(type);
            } else {
                doc = retrieve(payload.Value<long>("docKey"));
                if(doc ==null ) {
                    throw new Exception("Record not found. The record might not exist or has been deleted.");
                }
            }

            SetValue(doc, payload);

            return doc;
        }

       

        public void setCancel(Func<long, bool> cancel = null, Func<long, bool> uncancel = null) {
            this.cancel_boolAction = cancel;
            this.uncancel_boolAction = uncancel;
        }

        /// <summary>
        /// Returns without acting when the state is unchanged; true calls the cancel callback,
        /// false the uncancel one, and an unset callback is only logged at Info level.
        /// </summary>
        public void ToggleCancel(long docKey, bool currentState, bool toState) {
            if (currentState == toState) return; // no change

            if (toState) {
                // Toggle Cancel
                if (cancel_boolAction != null) {
                    cancel_boolAction(docKey);
                } else {
                    logger.Info("ToggleCancel failed, Cancel function unset");
                }
                return;
            }

            // Toggle uncancel
            if (uncancel_boolAction != null) {
                uncancel_boolAction(docKey);
            } else {
                logger.Info("ToggleCancel failed, Uncancel function unset");
            }
        }
    }
}
