/*
 * Handles any AutoCount document type T through delegates supplied by the caller: create, retrieve
 * by key or number, cancel, uncancel, delete and view. UpdateOrCreate reads a JSON payload and
 * finds an existing document by docNo or docKey, or creates a new one. It then copies the payload
 * onto the document with DocumentSetValueService and calls AutoCountManager.NoteDocumentReady. Any
 * delegate may be null. ToggleCancel and Delete then only log, while UpdateOrCreate and View throw
 * or fall back as each method shows.
 */
using AutoCount.ARAP.AR;
using AutoCount.ARAP.ARInvoice;
using AutoCount.ARAP.ARInvoice.Validator;
using AutoCount.ARAP.ARPayment;
using AutoCount.ARAP.ARPayment.Validator;
using AutoCount.Authentication;
using AutoCount.CustomField;
using AutoCount.CustomReport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Data.OleDb;
using System.Linq;
using System.Reflection;
using AutoCount.ARAP.APPayment.Validator;
using AutoCount.ARAP.APPayment;
using AutoCount.ARAP.APCN;
using AutoCount.ARAP.APDN;


namespace VelriRix.Business.AutoCount {
    public class DocumentService<T> {

        protected Func<T> create;
        protected Func<long, T> retrieve;
        protected Func<string, T> retrieveByDocNo;
        protected UserSession userSession;

        protected Action<long, string> cancel;
        protected Action<long, string> uncancel;

        /// <summary>
        /// Bool-returning cancel delegates are used only when the matching Action delegate is null,
        /// and ToggleCancel ignores their result.
        /// </summary>
        protected Func<long, string, bool> cancelBoolAction;
        protected Func<long, string, bool> uncancelBoolAction;

        protected Action<long> delete;
        protected Func<long, T> view;

        Logger logger = LogManager.GetCurrentClassLogger();
        public DocumentService() {
        }

        /// <summary>
        /// Leaves retrieveByDocNo null, so UpdateOrCreate never looks up by docNo and uses only
        /// docKey or creation.
        /// </summary>
        public DocumentService(UserSession userSession, Func<T> create, Func<long, T> retrieve) {
            this.create = create;
            this.retrieve = retrieve;
            this.userSession = userSession;
        }

        public DocumentService(UserSession userSession, Func<T> create, Func<long, T> retrieve, 
                Func<string, T> retrieveByDocNo =null, Action<long, string> cancel = null, Action<long, string> uncancel = null,
                Func<long, string, bool> cancelBoolAction = null, Func<long, string, bool> uncancelBoolAction = null, Action<long> delete = null,
                Func<long,T> view = null) {
            this.userSession = userSession;

            this.create = create;
            this.retrieve = retrieve;
            this.retrieveByDocNo = retrieveByDocNo;
            this.cancel = cancel;
            this.uncancel = uncancel;
            this.cancelBoolAction = cancelBoolAction;
            this.uncancelBoolAction = uncancelBoolAction;
            this.delete = delete;
            this.view = view;
        }

        public virtual T UpdateOrCreate(JObject payload) {

            T doc;
         
            // A non-empty docNo takes precedence over docKey whenever retrieveByDocNo is set. For
            // example, {docNo:"A1", docKey:5} is looked up by "A1" and the docKey is ignored.
            if(!string.IsNullOrEmpty(payload["docNo"]?.ToString()) && retrieveByDocNo != null ) {
                logger.Debug($"retrieve document {payload["docNo"]}");
                try {
                    doc = retrieveByDocNo(payload.Value<string>("docNo"));
                } catch (Exception innerEx) {
                    // Only these not-found exception types lead to creating a new document. Any
                    // other retrieval failure is rethrown to the caller.
                    if ((innerEx is ARInvoiceRecordNotFoundException) || (innerEx is ARPaymentRecordNotFoundException) || (innerEx is APPaymentRecordNotFoundException)
                        || (innerEx is APCNRecordNotFoundException) || (innerEx is APDNRecordNotFoundException)) {
                        doc = createNew(payload);
                    } else
                        throw innerEx;
                }
                // A lookup that returns null instead of throwing is also treated as "not found"
                // and creates a new document.
                if(doc == null) {
                    logger.Debug("create document");
                    doc = createNew(payload);
                }
            }
            else if (payload["docKey"] == null || payload["docKey"].Type == JTokenType.Null ||  payload["docKey"].ToString() == "") {
                logger.Debug("create document");
                doc = createNew(payload);
            } else {
                doc = retrieve(payload.Value<long>("docKey"));
                // Unlike the docNo path, a missing record by key is an error rather than a reason
                // to create.
                if(doc ==null ) {
                    throw new Exception("Record not found. The record might not exist or has been deleted.");
                }
            }
            // Catches a null returned by the create delegate.
            if (doc == null) {
                throw new ApplicationException("Document is empty.");
            }
            SetValue(doc, payload);

            return doc;
        }

        /// <summary>
        /// Creates the document and, unless the payload names a Description property (matched
        /// case-insensitively), clears any non-empty default string Description that create()
        /// filled in. The payload check ignores case, but the reflection lookup needs the exact
        /// name "Description".
        /// </summary>
        private T createNew(JObject payload) {
            T doc = create();
            if (doc == null || payload.Properties().Any(x => string.Equals(x.Name, "Description", StringComparison.OrdinalIgnoreCase))) {
                return doc; // User explicitly provided a Description
            }

            // Try to get the Description property via reflection
            var descProp = doc.GetType().GetProperties().FirstOrDefault(x => x.Name == "Description");
            if (descProp != null && descProp.CanWrite && descProp.PropertyType == typeof(string)) {
                var currentValue = descProp.GetValue(doc) as string;
                if (!string.IsNullOrEmpty(currentValue)) {
                    descProp.SetValue(doc, "");
                }
            }

            return doc;
        }


        /// <summary>
        /// Sets only the Action pair and leaves the bool pair as it was. If both pairs are set,
        /// ToggleCancel uses the Action pair.
        /// </summary>
        public void SetCancel(Action<long, string> cancel = null, Action<long, string> uncancel= null) {
            this.cancel = cancel;
            this.uncancel = uncancel;
        }

        /// <summary>
        /// Passing null clears the bool pair, which leaves ToggleCancel with only the Action pair
        /// to use.
        /// </summary>
        public void SetCancel(Func<long, string, bool> cancel = null, Func<long, string, bool> uncancel = null) {
            this.cancelBoolAction = cancel;
            this.uncancelBoolAction = uncancel;
        }

        /// <summary>
        /// Creates a fresh DocumentSetValueService for each call. The ready notice is sent only
        /// after the values are copied, so a failure while setting values skips it.
        /// </summary>
        protected void SetValue(object domain, JObject payload) {
            new DocumentSetValueService(userSession).setValue(domain, payload);
            AutoCountManager.NoteDocumentReady();
        }

        /// <summary>
        /// Does nothing when the state does not change. Otherwise it passes the session's
        /// LoginUserID as the second argument to the chosen delegate.
        /// </summary>
        public void ToggleCancel(long docKey, bool currentState, bool toState) {
            if (currentState == toState) return; // no change

            if (toState) {
                // Toggle Cancel
                if (cancel != null) {
                    cancel(docKey, userSession.LoginUserID);
                } else if (cancelBoolAction != null) {
                    cancelBoolAction(docKey, userSession.LoginUserID);
                } else {
                    logger.Info("ToggleCancel failed, Cancel function unset");
                }
                return;
            }

            // Toggle uncancel
            if (uncancel != null) {
                uncancel(docKey, userSession.LoginUserID);
            } else if (uncancelBoolAction != null) {
                uncancelBoolAction(docKey, userSession.LoginUserID);
            } else {
                logger.Info("ToggleCancel failed, Uncancel function unset");
            }
        }

        /// <summary>
        /// When no delete delegate is set, the request is only logged and the caller gets no error.
        /// </summary>
        public void Delete(long docKey) { 
            if (delete != null) {
                delete(docKey);
            } else {
                NLog.LogManager.GetCurrentClassLogger().Info("Delete failed, Delete function unset");
            }
        }
        /// <summary>
        /// Unlike Delete and ToggleCancel, View throws when its delegate is unset or returns null,
        /// so callers always get a non-null document or an exception.
        /// </summary>
        public T View(long docKey) {

            if (view != null) {
                T doc = view(docKey );
                if (doc == null) {
                    throw new ApplicationException("Document is empty.");
                }
                return doc;
            } else {
                logger.Info("View failed, View function unset");
                throw new ApplicationException("View failed, View function unset");
            }
        }
    }
}
