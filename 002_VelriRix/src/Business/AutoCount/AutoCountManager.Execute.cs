using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AutoCount.ARAP.APCN;
using AutoCount.ARAP.APDN;
using AutoCount.ARAP.APPayment;
using AutoCount.ARAP.ARCN;
using AutoCount.ARAP.ARDN;
using AutoCount.ARAP.ARInvoice;
using AutoCount.ARAP.ARPayment;
using AutoCount.ARAP.Creditor;
using AutoCount.ARAP.Debtor;
using AutoCount.Authentication;
using AutoCount.Document;
using AutoCount.GL.CashBook;
using AutoCount.GL.JournalEntry;
using AutoCount.Invoicing.Purchase.GoodsReceivedNote;
using AutoCount.Invoicing.Purchase.PurchaseInvoice;
using AutoCount.Invoicing.Purchase.PurchaseOrder;
using AutoCount.Invoicing.Sales.CashSale;
using AutoCount.Invoicing.Sales.CreditNote;
using AutoCount.Invoicing.Sales.DebitNote;
using AutoCount.Invoicing.Sales.DeliveryOrder;
using AutoCount.Invoicing.Sales.DeliveryReturn;
using AutoCount.Invoicing.Sales.Invoice;
using AutoCount.Invoicing.Sales.Quotation;
using AutoCount.Invoicing.Sales.SalesOrder;
using AutoCount.Report;
using AutoCount.Stock.Item;
using AutoCount.Stock.StockTransfer;
using AutoCount.Tax;
using VelriRix.Business.AutoCount.Service;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.AutoCount
{
    public partial class AutoCountManager
    {
        private static readonly object invoiceReportLock = new object();
        private static bool invoiceReportRegistered;

        /// <summary>
        /// Signs in to the book the server names and saves, changes or cancels one record of a type of
        /// <see cref="Documents"/>: <c>model</c> is <c>{type, payload, cancelled?, deleted?}</c>. Returns its docKey and
        /// docNo; a null docKey after a cancel means the record was not found.
        /// </summary>
        public Task<object> Execute(JObject server, JObject model)
        {
            var clock = Stopwatch.StartNew();
            running = Timings;
            runningClock = clock;
            // The listener and the push hand setup.json's servers on as they are, passwords protected or plain.
            var dbSetting = NewDBSetting(server["server"]?.ToString(), server["dbUsername"]?.ToString(), Brirador.SecretProtector.Reveal(server["dbPassword"]?.ToString()), server["database"]?.ToString());
            try
            {
                var session = new UserSession(dbSetting);
                var user = server["user"]?.ToString();
                if (!session.Login(user, Brirador.SecretProtector.Reveal(server["password"]?.ToString())))
                {
                    throw new Brirador.ConnectorException("unavailable", "AutoCount refused the sign-in of user " + user + "; check the book's AutoCount login on the connector's PC.");
                }
                Timings.SignInMs = clock.ElapsedMilliseconds;
                var type = model?["type"]?.ToString();
                if (type == null || !Documents.Contains(type))
                {
                    throw new Brirador.ConnectorException("policy", "'" + type + "' is not a document this connector writes to AutoCount.");
                }
                var payload = model["payload"] as JObject;
                if (payload == null) throw new Brirador.ConnectorException("validation", "model.payload must be an object.");
                var db = session.DBSetting;
                FillCancelDocNo(model, (sql, key) => db.ExecuteScalar(sql, key));
                CheckLineAccounts(type, payload, accNo => FindAccount(session, accNo));
                CheckItemReferences(type, payload, (table, value) => Convert.ToInt64(db.ExecuteScalar("SELECT COUNT(*) FROM " + table + " WHERE " + table + "=?", value)) > 0);
                return Task.FromResult(Dispatch(session, type, model, payload));
            }
            catch (Exception exception)
            {
                return Task.FromException<object>(exception);
            }
            finally
            {
                Timings.TotalMs = clock.ElapsedMilliseconds;
                running = null;
                runningClock = null;
                ReleaseConnections(dbSetting);
            }
        }

        private object Dispatch(UserSession session, string type, JObject model, JObject payload)
        {
            var db = session.DBSetting;
            switch (type)
            {
                case "ARDebtor":
                    var debtors = DebtorDataAccess.Create(session, db);
                    return new DebtorCreditorService<DebtorEntity>(session, debtors.NewDebtor, debtors.GetDebtor, x => debtors.SaveDebtor(x, session.LoginUserID), "SDC", "customer",
                        (control, name) => AutoCountHelper.GetNewDebtorCode(session, control, name)).Execute(model, payload);
                case "APCreditor":
                    var creditors = CreditorDataAccess.Create(session, db);
                    return new DebtorCreditorService<CreditorEntity>(session, creditors.NewCreditor, creditors.GetCreditor, x => creditors.SaveCreditor(x, session.LoginUserID), "SCC", "supplier",
                        (control, name) => AutoCountHelper.GetNewCreditorCode(session, control, name)).Execute(model, payload);
                case "Item": return ExecuteItem(session, model, payload);
                case "ARInvoice": return ExecuteInvoice(session, model, payload);
                case "CashSale": return ExecuteCashSale(session, model, payload);
                case "CN": return ExecuteCreditNote(session, model, payload);
                case "APInvoice": return Save(session, model, payload, PurchaseInvoiceCommand.Create(session, db));
                case "SalesOrder": return Save(session, model, payload, SalesOrderCommand.Create(session, db));
                case "Quotation": return Save(session, model, payload, QuotationCommand.Create(session, db));
                case "PurchaseOrder": return Save(session, model, payload, PurchaseOrderCommand.Create(session, db));
                case "DeliveryOrder": return Save(session, model, payload, DeliveryOrderCommand.Create(session, db));
                case "DeliveryReturn": return Save(session, model, payload, DeliveryReturnCommand.Create(session, db));
                case "DN": return Save(session, model, payload, DebitNoteCommand.Create(session, db));
                case "ST": return Save(session, model, payload, StockTransferCommand.Create(session, db));
                case "ARCN": return SaveEntry(session, model, payload, ARCNDataAccess.Create(session, db), "2");
                case "ARDN": return SaveEntry(session, model, payload, ARDNDataAccess.Create(session, db), "2");
                case "APDN": return SaveEntry(session, model, payload, APDNDataAccess.Create(session, db), "3");
                case "APCN": return SaveEntry(session, model, payload, APCNDataAccess.Create(session, db), "3");
                case "ARInvoiceEntry": return SaveEntry(session, model, payload, ARInvoiceDataAccess.Create(session, db), "2");
                case "ARPayment":
                    PlanKnockOffByNumber(payload, CustomerPayment, (table, docNo, party) => KnockOffKey(session, table, "DebtorCode", docNo, party));
                    return Save(session, model, payload, ARPaymentDataAccess.Create(session, db));
                case "APPayment":
                    PlanKnockOffByNumber(payload, SupplierPayment, (table, docNo, party) => KnockOffKey(session, table, "CreditorCode", docNo, party));
                    return Save(session, model, payload, APPaymentDataAccess.Create(session, db));
                case "PaymentVoucher": return ExecuteCashBook(session, model, payload, CashBookType.Payment);
                case "ReceiptVoucher": return ExecuteCashBook(session, model, payload, CashBookType.Receipt);
                case "JournalEntry": return ExecuteJournalEntry(session, model, payload);
                case "TaxEntity": return ExecuteTaxEntity(session, model, payload);
                case "BankRecon": return ExecuteBankRecon(session, model, payload);
                case "GoodsReceivedNote": return ExecuteGoodsReceivedNote(session, model, payload);
                case "StockTake": return ExecuteStockTake(session, model, payload);
                case "ItemPackage": return ExecuteItemPackage(session, model, payload);
                case "ItemBOM": return ExecuteItemBom(session, model, payload);
                case "ItemPrice": return ExecuteItemPrice(session, model, payload);
                default: return ExecuteGLAccount(session, model, payload);
            }
        }

        internal static bool IsSet(JObject model, string flag)
        {
            var value = model[flag];
            return value != null && value.Type == JTokenType.Boolean && (bool)value;
        }

        /// <summary>
        /// Saves, cancels or deletes one document through <see cref="DocumentService{T}"/>: a docKey or docNo names the
        /// document to change, else a new one is made.
        /// </summary>
        private object Save<T>(UserSession session, JObject model, JObject payload, DocumentCommand<T> command, Action<T> beforeSave = null, Action<T> afterSave = null) where T : DocumentEntity, new()
        {
            var service = new DocumentService<T>(session, command.AddNew, command.Edit, retrieveByDocNo: command.View,
                cancel: (key, user) => command.CancelDocument(key, user), uncancel: (key, user) => command.UncancelDocument(key, user), delete: command.Delete, view: command.View);
            var docKey = PayloadReader.Key(payload, "docKey");
            var docNo = PayloadReader.Text(payload, "docNo");
            if (IsSet(model, "cancelled") || IsSet(model, "deleted"))
            {
                // The docNo-addressed types are found by the number FillCancelDocNo read off their key.
                var byNumber = docNo != null && (CancelFindsByDocNo.ContainsKey(model["type"].ToString()) || !docKey.HasValue);
                var found = byNumber ? command.View(docNo) : docKey.HasValue ? command.View(docKey.Value) : null;
                if (IsSet(model, "deleted"))
                {
                    var table = found is Invoice ? "IV" : found is CashSale ? "CS" : found is CreditNote ? "CN" : found is DebitNote ? "DN" : null;
                    var eInvoice = table == null ? null : session.DBSetting.ExecuteScalar("SELECT EInvoiceStatus FROM " + table + " WHERE DocKey=?", found.DocKey) as string;
                    return DeleteEInvoiceDocument(docNo ?? docKey?.ToString(CultureInfo.InvariantCulture), found?.DocKey, found?.DocNo, eInvoice, found?.DocStatus, service.Delete);
                }
                if (found == null)
                {
                    logger.Error("Document '" + (docNo ?? docKey?.ToString(CultureInfo.InvariantCulture)) + "' not found.");
                    return new { docKey = (long?)null, docNo };
                }
                service.ToggleCancel(found.DocKey, found.Cancelled, true);
                return new { docKey = (long?)found.DocKey, docNo = found.DocNo, cancelled = true };
            }
            var document = service.UpdateOrCreate(payload);
            beforeSave?.Invoke(document);
            document.Save();
            afterSave?.Invoke(document);
            return new { docKey = (long?)document.DocKey, docNo = document.DocNo };
        }

        /// <summary>An A/R or A/P entry; a new one gets the first journal type of its side when the request names none.</summary>
        private object SaveEntry<T>(UserSession session, JObject model, JObject payload, DocumentCommand<T> command, string entryType) where T : DocumentEntity, new()
        {
            if (!IsSet(model, "cancelled") && PayloadReader.Key(payload, "docKey") == null)
            {
                payload["JournalType"] = JournalTypeToSave(PayloadReader.Text(payload, "JournalType"), entryType, x => FirstJournalType(session, x));
            }
            return Save(session, model, payload, command);
        }

        private object ExecuteInvoice(UserSession session, JObject model, JObject payload)
        {
            var command = InvoiceCommand.Create(session, session.DBSetting);
            var from = IsSet(model, "cancelled") || PayloadReader.Key(payload, "docKey") != null ? null : PlanInvoiceTransfer(payload, (type, docNo) => FindTransferSource(session, type, docNo));
            if (from == null)
            {
                return Save(session, model, payload, command);
            }
            var invoice = command.AddNew();
            TransferIntoInvoice(invoice, from, payload);
            invoice.Save();
            return new { docKey = (long?)invoice.DocKey, docNo = invoice.DocNo, transferredFrom = from.DocNo };
        }

        private object ExecuteCashSale(UserSession session, JObject model, JObject payload)
        {
            var db = session.DBSetting;
            var method = IsSet(model, "cancelled") ? null : PlanCashSalePayment(payload, code => FindActiveMethod(session, code), () => string.Join(", ", db.GetDataTable("SELECT PaymentMethod FROM PaymentMethod WHERE IsActive='T' ORDER BY PaymentMethod", false).Rows.Cast<System.Data.DataRow>().Select(x => x[0])));
            var docKey = PayloadReader.Key(payload, "docKey");
            var paid = docKey.HasValue && db.ExecuteScalar("SELECT ReferPaymentDocKey FROM CS WHERE DocKey=?", docKey.Value) is long;
            var before = paid ? Convert.ToDecimal(db.ExecuteScalar("SELECT FinalTotal FROM CS WHERE DocKey=?", docKey.Value), CultureInfo.InvariantCulture) : 0m;
            return Save(session, model, payload, CashSaleCommand.Create(session, db), cashSale =>
            {
                CheckFilledLineAccounts(cashSale.DataTableDetail);
                if (paid) CheckPaidLinesKeepTotal(cashSale.DocNo, before, cashSale.FinalTotal.GetValueOrDefault());
                if (method != null) PayInFull(session, cashSale, method);
                else if (!docKey.HasValue) cashSale.PaymentMode = PaymentModeToSave(cashSale.PaymentMode);
            });
        }

        private object ExecuteCreditNote(UserSession session, JObject model, JObject payload)
        {
            var apply = IsSet(model, "cancelled") ? null : PlanApplyToInvoice(payload, (invoiceNo, debtorCode) => FindOpenInvoice(session, invoiceNo, debtorCode));
            return Save(session, model, payload, CreditNoteCommand.Create(session, session.DBSetting), afterSave: creditNote =>
            {
                if (apply == null) return;
                var clock = Stopwatch.StartNew();
                ApplyCreditNote(session, creditNote.DocNo, creditNote.DocDate, apply);
                Timings.ApplyMs = clock.ElapsedMilliseconds;
            });
        }

        private object ExecuteCashBook(UserSession session, JObject model, JObject payload, CashBookType type)
        {
            var command = CashBookCommand.Create(session, session.DBSetting);
            var service = new CashBookService<CashBook>(session, command.AddNew, command.Edit, command.View);
            service.setCancel(key => command.CancelDocument(key), key => command.UncancelDocument(key));
            if (IsSet(model, "cancelled"))
            {
                return Cancel(PayloadReader.Key(payload, "docKey"), PayloadReader.Text(payload, "docNo"), command.View, command.View, (key, cancelled) => service.ToggleCancel(key, cancelled, true));
            }
            var cashBook = service.UpdateOrCreate(payload, type);
            cashBook.Save();
            return new { docKey = (long?)cashBook.DocKey, docNo = cashBook.DocNo };
        }

        private object ExecuteJournalEntry(UserSession session, JObject model, JObject payload)
        {
            var command = JournalEntryCommand.Create(session, session.DBSetting);
            var service = new JournalEntryService<JournalEntry>(session, command.AddNew, command.Edit, key => command.CancelDocument(key), key => command.UncancelDocument(key), command.View);
            if (IsSet(model, "cancelled"))
            {
                return Cancel(PayloadReader.Key(payload, "docKey"), PayloadReader.Text(payload, "docNo"), command.View, command.View, (key, cancelled) => service.ToggleCancel(key, cancelled, true));
            }
            var entry = service.UpdateOrCreate(payload);
            NoteDocumentReady();
            entry.Save();
            return new { docKey = (long?)entry.DocKey, docNo = entry.DocNo };
        }

        /// <summary>Cancels the document a key (else a number) names; a null docKey when there is none.</summary>
        private object Cancel<T>(long? docKey, string docNo, Func<long, T> byKey, Func<string, T> byNo, Action<long, bool> cancel) where T : DocumentEntity
        {
            var found = docKey.HasValue ? byKey(docKey.Value) : docNo != null ? byNo(docNo) : null;
            if (found == null) return new { docKey = (long?)null, docNo };
            cancel(found.DocKey, found.Cancelled);
            return new { docKey = (long?)found.DocKey, docNo = found.DocNo, cancelled = true };
        }

        private object ExecuteGoodsReceivedNote(UserSession session, JObject model, JObject payload)
        {
            var command = GoodsReceivedNoteCommand.Create(session, session.DBSetting);
            if (IsSet(model, "cancelled") || PayloadReader.Key(payload, "docKey") != null)
            {
                return Save(session, model, payload, command);
            }
            var note = new GoodsReceivedNoteManager(session).Receive(GoodsReceivedNoteModel.FromPayload(payload));
            return new { docKey = (long?)note.DocKey, docNo = note.DocNo };
        }

        private object ExecuteStockTake(UserSession session, JObject model, JObject payload)
        {
            var manager = new StockTakeManager(session);
            if (IsSet(model, "cancelled"))
            {
                var cancelled = manager.Cancel(PayloadReader.Key(payload, "docKey"), PayloadReader.Text(payload, "docNo"));
                return cancelled == null ? new { docKey = (long?)null, docNo = PayloadReader.Text(payload, "docNo") } : new { docKey = (long?)cancelled.DocKey, docNo = cancelled.DocNo };
            }
            if (PayloadReader.Key(payload, "docKey") != null)
            {
                throw new Brirador.ConnectorException("policy", "A stock take is not changed here; cancel it and count again.");
            }
            var result = manager.Create(StockTakeModel.FromPayload(payload));
            return new { docKey = (long?)result.DocKey, docNo = result.DocNo, adjustmentDocKey = result.AdjustmentDocKey, adjustmentDocNo = result.AdjustmentDocNo };
        }

        /// <summary>Saves a product; a cancel makes it inactive.</summary>
        private object ExecuteItem(UserSession session, JObject model, JObject payload)
        {
            var items = ItemDataAccess.Create(session, session.DBSetting);
            var itemCode = PayloadReader.Text(payload, "itemCode");
            if (itemCode == null) throw PayloadReader.Missing("ItemCode");
            var item = items.LoadItem(itemCode, ItemEntryAction.Edit);
            if (IsSet(model, "cancelled"))
            {
                if (item == null) return new { docKey = (string)null, docNo = itemCode };
                item.IsActive = false;
            }
            else
            {
                item = item ?? items.NewItem();
                new DocumentSetValueService(session).setValue(item, payload);
            }
            NoteDocumentReady();
            var result = items.SaveData(item);
            if (result == null || !result.Success) throw new Brirador.ConnectorException("validation", "AutoCount did not save " + itemCode + ".");
            return new { docKey = item.ItemCode, docNo = item.ItemCode };
        }

        /// <summary>Saves a tax entity, found by its key or its name; a cancel deletes it.</summary>
        private object ExecuteTaxEntity(UserSession session, JObject model, JObject payload)
        {
            var command = TaxEntityCommand.Create(session, session.DBSetting);
            var name = PayloadReader.Text(payload, "Name");
            var key = PayloadReader.Key(payload, "docKey") ?? AutoCountHelper.GetTaxEntityIdByName(session, name);
            var record = key.HasValue ? command.Edit(key.Value) : null;
            if (IsSet(model, "cancelled"))
            {
                return DeleteDocument(name ?? key?.ToString(CultureInfo.InvariantCulture), record == null ? null : (long?)record.TaxEntityID, record?.Name, command.Delete);
            }
            if (key.HasValue && record == null) throw new Brirador.ConnectorException("notFound", "Tax entity " + key.Value + " is not in this account book.", "docKey");
            record = record ?? command.AddNew();
            new DocumentSetValueService(session).setValue(record, payload);
            NoteDocumentReady();
            command.Save(record);
            return new { docKey = (long?)record.TaxEntityID, docNo = record.Name };
        }

        private static AccountFacts FindAccount(UserSession session, string accNo)
        {
            var db = session.DBSetting;
            var account = db.GetDataTable("SELECT Description, SpecialAccType FROM GLMast WHERE AccNo=?", false, accNo).Rows.Cast<System.Data.DataRow>().FirstOrDefault();
            if (account == null) return null;
            return new AccountFacts
            {
                Description = Text(account["Description"]),
                SpecialAccType = Text(account["SpecialAccType"]),
                SubAccount = Text(db.ExecuteScalar("SELECT TOP 1 AccNo FROM GLMast WHERE ParentAccNo=? ORDER BY AccNo", accNo)),
            };
        }

        private static string Text(object value) => value == null || value == DBNull.Value ? null : value.ToString();

        private static PaymentMethodFacts FindActiveMethod(UserSession session, string code)
        {
            var db = session.DBSetting;
            var type = db.ExecuteScalar("SELECT PaymentType FROM PaymentMethod WHERE PaymentMethod=? AND IsActive='T'", code);
            return type == null ? null : new PaymentMethodFacts { PaymentMethod = Text(db.ExecuteScalar("SELECT PaymentMethod FROM PaymentMethod WHERE PaymentMethod=?", code)), PaymentType = Text(type) };
        }

        private static InvoiceToApply FindOpenInvoice(UserSession session, string invoiceNo, string debtorCode)
        {
            var db = session.DBSetting;
            var key = db.ExecuteScalar("SELECT DocKey FROM ARInvoice WHERE DocNo=? AND DebtorCode=? AND Cancelled='F'", invoiceNo, debtorCode ?? "");
            if (key == null || key == DBNull.Value) return null;
            var outstanding = db.ExecuteScalar("SELECT Outstanding FROM ARInvoice WHERE DocKey=?", key);
            return new InvoiceToApply { InvoiceNo = invoiceNo, DocKey = Convert.ToInt64(key), Outstanding = outstanding == null || outstanding == DBNull.Value ? 0 : Convert.ToDecimal(outstanding) };
        }

        /// <summary>What the book says of a quotation, sales order or delivery order an invoice is to be made from.</summary>
        private static DocumentToTransfer FindTransferSource(UserSession session, string type, string docNo)
        {
            var db = session.DBSetting;
            var document = db.GetDataTable("SELECT DocKey, DocNo, DebtorCode, Cancelled, ToDocType, ToDocKey FROM " + type + " WHERE DocNo=?", false, docNo).Rows.Cast<System.Data.DataRow>().FirstOrDefault();
            if (document == null || document["DocKey"] == DBNull.Value) return null;
            var key = document["DocKey"];
            var toType = Text(document["ToDocType"]);
            var toTable = TransferTargetTable(toType);
            var transferred = db.ExecuteScalar("SELECT SUM(TransferedQty) FROM " + type + "DTL WHERE DocKey=?", key);
            return new DocumentToTransfer
            {
                DocType = type,
                DocNo = Text(document["DocNo"]),
                DebtorCode = Text(document["DebtorCode"]),
                Cancelled = Text(document["Cancelled"]) == "T",
                TransferredTo = string.IsNullOrWhiteSpace(toType) ? null : TransferredToName(toType, toTable == null ? null : Text(db.ExecuteScalar("SELECT DocNo FROM " + toTable + " WHERE DocKey=?", document["ToDocKey"]))),
                PartlyTransferred = string.IsNullOrWhiteSpace(toType) && transferred != null && transferred != DBNull.Value && Convert.ToDecimal(transferred) > 0,
            };
        }

        /// <summary>Registers the invoice report type once per process; a second registration throws ArgumentException.</summary>
        private static void RegisterInvoiceReportType()
        {
            lock (invoiceReportLock)
            {
                if (invoiceReportRegistered) return;
                try { AutoCountReport.RegisterReportType("Invoice Document", typeof(InvoiceDetailListingReportTypeHandler)); }
                catch (ArgumentException)
                {
                    // Already registered.
                }
                invoiceReportRegistered = true;
            }
        }
    }
}
