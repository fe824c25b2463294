/*
 * Applies a JSON payload to AutoCount business objects by reflection, so one JSON object can fill
 * a debtor, creditor, item or any of the listed sales, purchase, AR/AP and ledger documents.
 * setValue walks the payload in the order settingOrder gives and writes each value to the property
 * whose name matches, ignoring case. For "details" and "paymentDetails" arrays it passes each
 * element back to itself for the matching child object, so nesting is handled by recursion.
 * Document lines that carry a DtlKey go through SyncLines, which checks every line before
 * deleting, editing or adding any, and uses ChangedOnly and SameValue so an edited line receives
 * only the values that differ. AR/AP debit and credit notes, cash books and journal entries clear
 * and rebuild their lines instead, and contacts are matched by position.
 */
using AutoCount.ARAP.APCN;
using AutoCount.ARAP.APDN;
using AutoCount.ARAP.APPayment;
using AutoCount.ARAP.ARCN;
using AutoCount.ARAP.ARDN;
using AutoCount.ARAP.ARPayment;
using AutoCount.ARAP.Creditor;
using AutoCount.ARAP.Debtor;
using AutoCount.Authentication;
using AutoCount.Data;
using AutoCount.GL.CashBook;
using AutoCount.GL.JournalEntry;
using AutoCount.Invoicing.Purchase;
using AutoCount.Invoicing.Purchase.PurchaseInvoice;
using AutoCount.Invoicing.Purchase.PurchaseOrder;
using AutoCount.Invoicing.Sales.CashSale;
using AutoCount.Invoicing.Sales.CreditNote;
using AutoCount.Invoicing.Sales.DeliveryOrder;
using AutoCount.Invoicing.Sales.DeliveryReturn;
using AutoCount.Invoicing.Sales.DebitNote;
using AutoCount.Invoicing.Sales.Invoice;
using AutoCount.Invoicing.Sales.Quotation;
using AutoCount.Invoicing.Sales.SalesOrder;
using AutoCount.Stock.Item;
using AutoCount.Stock.StockTransfer;
using VelriRix.Business.Brirador;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace VelriRix.Business.AutoCount
{
    /// <summary>
    /// Keeps no per-call state apart from the session and the logger, so one instance can apply
    /// several payloads in turn; the static helpers need no instance at all.
    /// </summary>
    public class DocumentSetValueService
    {
        /// <summary>
        /// Used only by setPaymentVoucherTaxEntityId, where it is passed to the tax entity lookup.
        /// </summary>
        private UserSession userSession;

        // The property that identifies a line of a document.
        public const string LineKey = "DtlKey";

        /// <summary>
        /// Receives the failing property name and the exception before setValue rethrows it.
        /// </summary>
        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Creates a service with no session; setValue works the same, except that
        /// setPaymentVoucherTaxEntityId then passes a null session to the lookup.
        /// </summary>
        public DocumentSetValueService()
        {

        }

        public DocumentSetValueService(UserSession userSession) {
            this.userSession = userSession;
        }

        /// <summary>
        /// Writes each payload property onto the matching public property of domain, changing
        /// domain in place and returning nothing. Names with no match, read-only properties other
        /// than UDF, and property types missing from the switch below are passed over without
        /// error, so a misspelt name is silently ignored.
        /// </summary>
        public void setValue(object domain,JObject payload)
        {
            // Fetched once and reused for every payload property; only public properties are
            // visible here, so nothing else on domain can be set.
            PropertyInfo[] props = domain.GetType().GetProperties();

            // Cast once before the loop so the tax entity step after the loop runs only for cash
            // book documents; every other type gives null.
            CashBook paymentVoucher = domain as CashBook;

            // The payload is applied in settingOrder's order, as some properties depend on others.
            foreach (JProperty property in settingOrder(payload))
            {
                try {
                    // Matching ignores case, so "debtorcode" and "DebtorCode" reach the same
                    // property; if two properties differ only by case, the first one returned
                    // wins.
                    PropertyInfo propertyInfo = props.FirstOrDefault(x => x.Name.ToLowerInvariant() == property.Name.ToLowerInvariant());

                    // The base unit of measure is set through setBaseUom.
                    if (property.Name.ToLower() == "baseuom" && property.Value.Type == JTokenType.String)
                    {
                        // Goes to setBaseUom instead of the generic setter, and continue skips
                        // every later step for this property, including the array and rich text
                        // handling. A domain that is not an item is left unchanged.
                        setBaseUom(domain, property.Value.ToString());
                        continue;
                    }

                    if (propertyInfo != null && propertyInfo.CanWrite)
                    {
                        // The type's short name drives the switch below, so Int32 and
                        // Nullable<Int32> both end up as "Int32", while isNullable records whether
                        // null may be written.
                        string columnType = propertyInfo.PropertyType.Name;
                        bool isNullable = false;
                        if (columnType == "Nullable`1")
                        {
                            isNullable = true;
                            columnType = Nullable.GetUnderlyingType(propertyInfo.PropertyType).Name; // retrieves unnullable datatype
                        }
                        if (columnType == "String")
                        {
                            isNullable = true; // string is nullable
                        }
                        // A JSON null skips the switch: nullable and string properties are
                        // cleared, but a non-nullable value type keeps its current value instead
                        // of failing.
                        if (property.Value != null && property.Value.Type != JTokenType.Null)
                        {
                            // Types not listed here, such as Double, Byte or enums, fall through
                            // with no assignment and no error.
                            switch (columnType)
                            {
                                case "String":
                                    // For FurtherDescription and Note this plain text is
                                    // overwritten with RTF by the rich text step further down.
                                    propertyInfo.SetValue(domain, property.Value.Value<string>());
                                    break;
                                case "Int16":
                                    propertyInfo.SetValue(domain, property.Value.Value<Int16>());
                                    break;
                                case "Int32":
                                    propertyInfo.SetValue(domain, property.Value.Value<Int32>());
                                    break;
                                case "Int64":
                                    propertyInfo.SetValue(domain, property.Value.Value<Int64>());
                                    break;
                                case "Boolean":
                                    propertyInfo.SetValue(domain, property.Value.Value<bool>());
                                    break;
                                case "Decimal":
                                    // Value<T> converts the token, so a numeric string can also
                                    // set a decimal; a token that cannot be converted throws, and
                                    // the catch below handles it.
                                    propertyInfo.SetValue(domain, property.Value.Value<decimal>());
                                    break;
                                case "DateTime":
                                    propertyInfo.SetValue(domain, property.Value.Value<DateTime>());
                                    break;
                                case "ItemUomEntity":
                                    // Recurses into the item's base unit record instead of
                                    // replacing it, so the unit object stays the same and only the
                                    // keys in the nested JSON object are written.
                                    setValue((domain as ItemEntity).BaseUomRecord, property.Value.Value<JObject>());
                                    break;
                                case "Object":
                                    propertyInfo.SetValue(domain, property.Value.Value<object>());  //if the value of the json property is an object
                                    break;
                            }
                        }
                        else if (isNullable)
                        {
                            // Only a nullable property is cleared.
                            propertyInfo.SetValue(domain, null);
                        }
                    }

                    // User-defined fields.
                    else if (propertyInfo != null && propertyInfo.Name == "UDF" && property.Value != null)
                    {
                        // This branch is reached only when UDF is not writable, because writable
                        // properties take the branch above. Each key of the nested object is
                        // written into the existing record, and non-null values are stored as
                        // their JSON text, so the number 5 is stored as "5".
                        JObject udfObject = property.Value as JObject;
                        if (udfObject != null)
                        {
                            UDFRecord udf = propertyInfo.GetValue(domain) as UDFRecord;
                            foreach (var pair in udfObject)
                            {
                                if (pair.Value?.Type == JTokenType.Null)
                                    udf[pair.Key] = null; 
                                else
                                    udf[pair.Key] = pair.Value?.ToString();
                            }
                        }
                    }

                    // is child collection
                    if (property.Value.Type == JTokenType.Array)
                    {
                        // The array goes to whichever type checks below match domain. Each check
                        // is a separate if with its own cast, and a domain type not listed leaves
                        // the array unused.
                        if (property.Name.ToLower() == "details")
                        {
                            JArray arr = property.Value as JArray;
                            if (arr != null)
                            {
                                // Contact detail
                                DebtorEntity debtor = domain as DebtorEntity;
                                if (debtor != null)
                                {
                                    // Existing contacts are matched to array elements by position:
                                    // element 0 updates the contact of the first row, element 1
                                    // the second, and so on. Each contact is looked up by its
                                    // row's Name.
                                    List<DataRow> targetRows = debtor.ContactTable.Rows.OfType<DataRow>().ToList();

                                    int originalCount = targetRows.Count;

                                    foreach (var item in arr)
                                    {
                                        global::AutoCount.ARAP.Debtor.ContactEntity contact = null;
                                        int index = arr.IndexOf(item);

                                        if (originalCount > index)
                                        {
                                            string contactCode = targetRows[index]["Name"].ToString();
                                            contact = debtor.GetContact(contactCode);
                                        }
                                        else
                                        {
                                            // Elements beyond the existing rows become new
                                            // contacts; for example, 2 existing contacts and 3
                                            // elements update both contacts and add one.
                                            contact = debtor.NewContact();
                                        }

                                        setValue(contact, item as JObject);
                                    }

                                    // With 3 existing contacts and 1 element, the loop deletes the
                                    // contacts of rows 1 and 2 and keeps only the updated first
                                    // one. An empty array removes every contact.
                                    if (originalCount > arr.Count)
                                    {
                                        for (int i = arr.Count; i < originalCount; i++) // trim existing contact items
                                        {
                                            string contactCode = targetRows[i]["Name"].ToString();
                                            debtor.DeleteContact(contactCode);
                                        }
                                    }
                                }

                                // Contact detail
                                CreditorEntity creditor = domain as CreditorEntity;
                                if (creditor != null)
                                {
                                    // Same positional matching as the debtor contacts above,
                                    // applied to the creditor's contact table.
                                    List<DataRow> targetRows = creditor.ContactTable.Rows.OfType<DataRow>().ToList();

                                    int originalCount = targetRows.Count;

                                    foreach (var item in arr)
                                    {
                                        global::AutoCount.ARAP.Creditor.ContactEntity contact = null;
                                        int index = arr.IndexOf(item);

                                        if (originalCount > index)
                                        {
                                            string contactCode = targetRows[index]["Name"].ToString();
                                            contact = creditor.GetContact(contactCode);
                                        }
                                        else
                                        {
                                            contact = creditor.NewContact();
                                        }

                                        setValue(contact, item as JObject);
                                    }

                                    if (originalCount > arr.Count)
                                    {
                                        for (int i = arr.Count; i < originalCount; i++) // trim existing contact items
                                        {
                                            string contactCode = targetRows[i]["Name"].ToString();
                                            creditor.DeleteContact(contactCode);
                                        }
                                    }
                                }

                                // Sales Document detail
                                Invoice invoice = domain as Invoice;
                                if (invoice != null)
                                {
                                    // Lines are kept, edited or removed by DtlKey through
                                    // SyncLines; setValue is passed as the setter, so each line's
                                    // own properties go through this same method.
                                    SyncLines(arr, LineKeys(invoice.DataTableDetail), key => invoice.EditDetail(key), () => invoice.AddDetail(), key => invoice.DeleteDetail(key), setValue);
                                }

                                // Purchase Document detail
                                PurchaseInvoice purchaseInvoice = domain as PurchaseInvoice;
                                if (purchaseInvoice != null)
                                {
                                    SyncLines(arr, LineKeys(purchaseInvoice.DataTableDetail), key => purchaseInvoice.EditDetail(key), () => purchaseInvoice.AddDetail(), key => purchaseInvoice.DeleteDetail(key), setValue);
                                }

                                ARDNEntity ardn = domain as ARDNEntity;
                                if (ardn != null)
                                {
                                    // An existing document (positive DocKey) has all its lines
                                    // cleared and rebuilt from the array, so these lines cannot be
                                    // edited in place; on a new document each element is simply
                                    // appended.
                                    if (ardn.DocKey > 0)
                                        ardn.ClearDetails();

                                    foreach (var item in arr)
                                    {
                                        ARDNDTLEntity detail = ardn.NewDetail();
                                        // DtlKey is removed so it is not written onto the new
                                        // detail; WithoutLineKey works on a copy, so the payload
                                        // element itself stays unchanged.
                                        setValue(detail, WithoutLineKey(item as JObject));
                                    }
                                }

                                //Credit Note
                                ARCNEntity arcn = domain as ARCNEntity;
                                if (arcn != null)
                                {
                                    if (arcn.DocKey > 0)
                                        arcn.ClearDetails();

                                    foreach (var item in arr)
                                    {
                                        ARCNDTLEntity detail = arcn.NewDetail();
                                        setValue(detail, WithoutLineKey(item as JObject));
                                    }
                                }

                                APDNEntity apdn = domain as APDNEntity;
                                if (apdn != null)
                                {
                                    if (apdn.DocKey > 0)
                                        apdn.ClearDetails();

                                    foreach (var item in arr)
                                    {
                                        APDNDTLEntity detail = apdn.NewDetail();
                                        setValue(detail, WithoutLineKey(item as JObject));
                                    }
                                }

                                APCNEntity apcn = domain as APCNEntity;
                                if (apcn != null)
                                {
                                    if (apcn.DocKey > 0)
                                        apcn.ClearDetails();

                                    foreach (var item in arr)
                                    {
                                        APCNDTLEntity detail = apcn.NewDetail();
                                        setValue(detail, WithoutLineKey(item as JObject));
                                    }
                                }

                                // StockTransfer detail
                                StockTransfer stockTransfer = domain as StockTransfer;
                                if (stockTransfer != null)
                                {
                                    // Turned on before SyncLines runs, so it is already in effect
                                    // while lines are deleted, edited and added.
                                    stockTransfer.EnableAutoLoadItemDetail = true;
                                    SyncLines(arr, LineKeys(stockTransfer.DataTableDetail), key => stockTransfer.EditDetail(key), () => stockTransfer.AddDetail(), key => stockTransfer.DeleteDetail(key), setValue);
                                }

                                // Credit Note detail
                                CreditNote cn = domain as CreditNote;
                                if (cn != null)
                                {
                                    SyncLines(arr, LineKeys(cn.DataTableDetail), key => cn.EditDetail(key), () => cn.AddDetail(), key => cn.DeleteDetail(key), setValue);
                                }

                                // Debit Note detail
                                DebitNote dn = domain as DebitNote;
                                if (dn != null)
                                {
                                    SyncLines(arr, LineKeys(dn.DataTableDetail), key => dn.EditDetail(key), () => dn.AddDetail(), key => dn.DeleteDetail(key), setValue);
                                }

                                //CashBook detail
                                CashBook cashBook = domain as CashBook;
                                if (cashBook != null)
                                {
                                    if (cashBook.DocKey > 0)
                                        cashBook.ClearDetails();

                                    foreach (var item in arr)
                                    {
                                        CashBookDetail detail = cashBook.AddDetail();
                                        setValue(detail, WithoutLineKey(item as JObject));
                                    }
                                }

                                //Journal Entry detail
                                JournalEntry journalEntry = domain as JournalEntry;
                                if (journalEntry != null)
                                {
                                    if (journalEntry.DocKey > 0)
                                        journalEntry.ClearDetails();

                                    foreach (var item in arr)
                                    {
                                        JournalEntryDetail detail = journalEntry.AddDetail();
                                        setValue(detail, WithoutLineKey(item as JObject));
                                    }
                                }

                                //SalesOrder detail
                                SalesOrder salesOrder = domain as SalesOrder;
                                if (salesOrder != null)
                                {
                                    SyncLines(arr, LineKeys(salesOrder.DataTableDetail), key => salesOrder.EditDetail(key), () => salesOrder.AddDetail(), key => salesOrder.DeleteDetail(key), setValue);
                                }

                                // Purchase Order detail
                                PurchaseOrder purchaseOrder = domain as PurchaseOrder;
                                if (purchaseOrder != null)
                                {
                                    SyncLines(arr, LineKeys(purchaseOrder.DataTableDetail), key => purchaseOrder.EditDetail(key), () => purchaseOrder.AddDetail(), key => purchaseOrder.DeleteDetail(key), setValue);
                                }

                                //Quotation
                                Quotation quotation = domain as Quotation;
                                if (quotation != null)
                                {
                                    SyncLines(arr, LineKeys(quotation.DataTableDetail), key => quotation.EditDetail(key), () => quotation.AddDetail(), key => quotation.DeleteDetail(key), setValue);
                                }

                                //ARPayment detail
                                ARPaymentEntity arPayment = domain as ARPaymentEntity;
                                if (arPayment != null)
                                {
                                    // Payments use GetDetail and NewDetail instead of EditDetail
                                    // and AddDetail, and take their keys from the payment detail
                                    // table.
                                    SyncLines(arr, LineKeys(arPayment.ARPaymentDTLTable), key => arPayment.GetDetail(key), () => arPayment.NewDetail(), key => arPayment.DeleteDetail(key), setValue);
                                }

                                //APAPayment detail
                                APPaymentEntity apPayment = domain as APPaymentEntity;
                                if (apPayment != null)
                                {
                                    SyncLines(arr, LineKeys(apPayment.APPaymentDTLTable), key => apPayment.GetDetail(key), () => apPayment.NewDetail(), key => apPayment.DeleteDetail(key), setValue);
                                }

                                //DeliveryOrder detail
                                DeliveryOrder deliveryOrder = domain as DeliveryOrder;
                                if (deliveryOrder != null)
                                {
                                    SyncLines(arr, LineKeys(deliveryOrder.DataTableDetail), key => deliveryOrder.EditDetail(key), () => deliveryOrder.AddDetail(), key => deliveryOrder.DeleteDetail(key), setValue);
                                }

                                //DeliveryReturn detail
                                DeliveryReturn deliveryReturn = domain as DeliveryReturn;
                                if (deliveryReturn != null)
                                {
                                    SyncLines(arr, LineKeys(deliveryReturn.DataTableDetail), key => deliveryReturn.EditDetail(key), () => deliveryReturn.AddDetail(), key => deliveryReturn.DeleteDetail(key), setValue);
                                }

                                // Cash Sale detail
                                CashSale cashSale = domain as CashSale;
                                if (cashSale != null)
                                {
                                    SyncLines(arr, LineKeys(cashSale.DataTableDetail), key => cashSale.EditDetail(key), () => cashSale.AddDetail(), key => cashSale.DeleteDetail(key), setValue);
                                }
                            }
                        }
                        if (property.Value.Type == JTokenType.Array)
                        {
                            if (property.Name.ToLower() == "paymentdetails")
                            {
                                JArray arr = property.Value as JArray;
                                if (arr != null)
                                {
                                    //Payment Details
                                    CashBook cashBook = domain as CashBook;
                                    if (cashBook != null)
                                    {
                                        // Payment details of an existing voucher are cleared and
                                        // rebuilt like its lines, but the elements are passed as
                                        // sent, without WithoutLineKey.
                                        if (cashBook.DocKey > 0) cashBook.ClearPaymentDetails();

                                        foreach (var item in arr)
                                        {
                                            CashBookPaymentDetail detail = cashBook.AddPaymentDetail();
                                            setValue(detail, item as JObject);
                                        }
                                    }
                                    //ARPayment Details
                                    ARPaymentEntity arPayment = domain as ARPaymentEntity;
                                    if (arPayment != null)
                                    {
                                        // Existing knock-offs are cleared first, so the array
                                        // replaces the payment's settlements instead of adding to
                                        // them.
                                        if (arPayment.DocKey > 0) arPayment.ClearKnockOff();

                                        foreach (var item in arr)
                                        {
                                            // Each element is read into an ARPaymentDetails object
                                            // through setValue, which then supplies the DocType,
                                            // DocKey, DocNo, Amount and KnockOffDate given to
                                            // KnockOff.
                                            ARPaymentDetails detail = new ARPaymentDetails();
                                            setValue(detail, item as JObject);
                                            // KnockOff returns false when no outstanding document matches the key or number and the type sent.
                                            if (detail.DocKey.HasValue && detail.DocKey.Value > 0)
                                            {
                                                // A positive DocKey takes precedence, and DocNo is
                                                // then ignored; a blank DocType defaults to "RI". A
                                                // throw here leaves the knock-offs of the earlier
                                                // elements already applied to the entity.
                                                if (!arPayment.KnockOff(string.IsNullOrEmpty(detail.DocType) ? "RI" : detail.DocType, detail.DocKey.Value, detail.Amount, detail.KnockOffDate))
                                                    throw new ConnectorException("validation", NothingToSettle(detail), "paymentDetails.DocKey");
                                            }
                                            else if (!arPayment.KnockOff(string.IsNullOrEmpty(detail.DocType) ? "RI" : detail.DocType, detail.DocNo, detail.Amount, detail.KnockOffDate))
                                            {
                                                throw new ConnectorException("validation", NothingToSettle(detail), "paymentDetails.DocNo");
                                            }
                                        }
                                    }

                                    //APAPayment Details
                                    APPaymentEntity apPayment = domain as APPaymentEntity;
                                    if (apPayment != null)
                                    {
                                        if (apPayment.DocKey > 0) apPayment.ClearKnockOff();

                                        foreach (var item in arr)
                                        {
                                            // The AP side reuses ARPaymentDetails for the element
                                            // and defaults DocType to "PB" instead of "RI";
                                            // otherwise it follows the AR steps above.
                                            ARPaymentDetails detail = new ARPaymentDetails();
                                            setValue(detail, item as JObject);
                                            if (detail.DocKey.HasValue && detail.DocKey.Value > 0)
                                            {
                                                if (!apPayment.KnockOff(string.IsNullOrEmpty(detail.DocType) ? "PB" : detail.DocType, detail.DocKey.Value, detail.Amount, detail.KnockOffDate))
                                                    throw new ConnectorException("validation", NothingToSettle(detail), "paymentDetails.DocKey");
                                            }
                                            else if (!apPayment.KnockOff(string.IsNullOrEmpty(detail.DocType) ? "PB" : detail.DocType, detail.DocNo, detail.Amount, detail.KnockOffDate))
                                            {
                                                throw new ConnectorException("validation", NothingToSettle(detail), "paymentDetails.DocNo");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Rich text fields
                    if (propertyInfo != null && property.Value.Type == JTokenType.String && (property.Name.ToLower() == "furtherdescription" || property.Name.ToLower() == "note"))
                    {
                        // Runs after the plain setter above, so FurtherDescription or Note ends up
                        // holding the RTF generated from the sent text; only string values are
                        // converted.
                        RTFManager rtfManager = new RTFManager();
                        string rtf = rtfManager.GenerateRTF(property.Value.ToString());
                        propertyInfo.SetValue(domain, rtf);
                    }
                }
                catch (Exception err) {
                    // Log the property that failed.
                    logger.Error("error: " + property.Name);
                    logger.Error(err);

                    // Tag the exception with the property name unless it is already tagged.
                    try
                    {
                        // Nested setValue calls tag the exception first, so the innermost name is
                        // kept: a failing Qty inside details leaves "Qty" and not "details".
                        if (!err.Data.Contains("brirador.column"))
                            err.Data["brirador.column"] = property.Name;
                    }
                    catch (Exception) { }
                    // throw; keeps the original stack trace. The loop stops at the first failing
                    // property, and the properties set before it stay set on domain.
                    throw;
                }
            }

            // The tax entity of a payment voucher is looked up from its DealWith name once all properties are set.
            if (paymentVoucher != null && paymentVoucher.CashBookType == CashBookType.Payment)
                setPaymentVoucherTaxEntityId(paymentVoucher);
        }

        // Properties applied before the rest of the payload.
        private static readonly string[] appliedFirst = { "AccNo", "DebtorCode", "CreditorCode", "CompanyName", "CurrencyCode", "ItemCode", "UOM", "BaseUom", "Location" };

        /// <summary>
        /// Brings a document's lines into line with the lines sent, matching them by their line key (DtlKey). A line that names a line of this document is edited in place with only the values that differ, every other line is added. A line of the document that no line names is removed.
        /// </summary>
        public static void SyncLines(JArray lines, ICollection<long> documentKeys, Func<long, object> edit, Func<object> add, Action<long> delete, Action<object, JObject> set)
        {
            // Holds the checked lines in payload order, each with its DtlKey, or null for a new
            // line; the document is not changed until every line has passed the checks.
            List<KeyValuePair<long?, JObject>> desired = new List<KeyValuePair<long?, JObject>>();
            // Holds the DtlKeys named so far; used to refuse duplicates and then to find the lines
            // to delete.
            HashSet<long> named = new HashSet<long>();

            for (int i = 0; i < lines.Count; i++)
            {
                // Anything other than an object, such as a number or a nested array, is refused,
                // and the message gives its 1-based position.
                JToken token = lines[i] as JObject;
                if (token == null)
                    throw new ConnectorException("validation", "Line " + (i + 1) + " is not a line, so nothing was saved.", "details");

                // Cloned so that removing DtlKey does not change the caller's payload.
                JObject line = (JObject)token.DeepClone();
                JProperty id = line.Properties().FirstOrDefault(x => string.Equals(x.Name, LineKey, StringComparison.OrdinalIgnoreCase));

                long? key = null;
                if (id != null)
                {
                    // It is not a property the document will accept, so it is never offered to one.
                    id.Remove();

                    // A null or whitespace DtlKey trims to empty and counts as a new line, the
                    // same as having no DtlKey at all.
                    string text = id.Value.Type == JTokenType.Null ? "" : id.Value.ToString().Trim();

                    // An empty DtlKey marks a new line.
                    if (text.Length > 0)
                    {
                        // NumberStyles.None accepts only plain digits, so "15" passes while "-15",
                        // "+15", "1,500" and "15.0" are refused; a JSON number 15 passes because
                        // its text is "15".
                        long parsed;

                        // A key that is not a whole number, or not a line of this document, is refused.
                        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || !documentKeys.Contains(parsed))
                            throw new ConnectorException("validation", "Line " + (i + 1) + ": " + text + " is not a line of this document, so nothing was saved.", "details.DtlKey");

                        // The same line named twice would be rewritten twice, the second write undoing the first.
                        if (!named.Add(parsed))
                            throw new ConnectorException("validation", "Line " + (i + 1) + ": line " + text + " is sent twice, so nothing was saved.", "details.DtlKey");

                        key = parsed;
                    }
                }

                desired.Add(new KeyValuePair<long?, JObject>(key, line));
            }

            // Lines no longer named are removed before the others are written.
            IEnumerable<long> unnamedKeys = documentKeys.Where(x => !named.Contains(x)).ToList();

            foreach (long key in unnamedKeys)
                delete(key);

            foreach (KeyValuePair<long?, JObject> item in desired)
            {
                if (item.Key.HasValue)
                {
                    // ChangedOnly reads the edited object before anything is written, so the
                    // comparison is against the values the line held before this call.
                    object edited = edit(item.Key.Value);
                    // Only the values that differ from the line are written.
                    set(edited, ChangedOnly(edited, item.Value));
                }
                else
                    set(add(), item.Value);
            }
        }

        /// <summary>
        /// The line keys of a document's live lines, in Seq order where the table has one.
        /// </summary>
        public static List<long> LineKeys(DataTable lines)
        {
            // Rows marked Deleted, Detached rows and rows with no DtlKey are left out, so lines
            // already marked for deletion are neither edited nor deleted again.
            IEnumerable<DataRow> rows = lines.Rows.OfType<DataRow>()
                .Where(x => x.RowState != DataRowState.Deleted && x.RowState != DataRowState.Detached && x[LineKey] != DBNull.Value);

            // A null Seq sorts as 0, ahead of any positive Seq; OrderBy is stable, so rows with
            // equal Seq keep their table order.
            if (lines.Columns.Contains("Seq"))
                rows = rows.OrderBy(x => x["Seq"] == DBNull.Value ? 0 : Convert.ToInt64(x["Seq"]));

            return rows.Select(x => Convert.ToInt64(x[LineKey])).ToList();
        }

        /// <summary>
        /// A copy of a line with its line key taken off, so the rest is what a line without an identity would have been sent as.
        /// </summary>
        public static JObject WithoutLineKey(JObject line)
        {
            // A null line, as produced when an array element is not an object, is returned as
            // null.
            if (line == null) return null;

            JObject copy = (JObject)line.DeepClone();
            // Every property named DtlKey, in any casing, is removed; the list is built first so
            // the object is not changed while its properties are being enumerated.
            copy.Properties().Where(x => string.Equals(x.Name, LineKey, StringComparison.OrdinalIgnoreCase)).ToList()
                .ForEach(x => x.Remove());

            return copy;
        }

        /// <summary>
        /// The properties of a line whose values differ from those the detail already holds. A property the detail cannot read is kept as sent.
        /// </summary>
        public static JObject ChangedOnly(object detail, JObject line)
        {
            PropertyInfo[] props = detail.GetType().GetProperties();
            JObject changed = new JObject();

            foreach (JProperty property in line.Properties())
            {
                // Only readable properties without index parameters are compared; a key with no
                // such property is kept, so setValue still receives it and decides what to do with
                // it.
                PropertyInfo propertyInfo = props.FirstOrDefault(x => string.Equals(x.Name, property.Name, StringComparison.OrdinalIgnoreCase) && x.CanRead && x.GetIndexParameters().Length == 0);

                object current = null;
                bool readable = false;
                if (propertyInfo != null)
                {
                    // A getter that throws leaves readable false, and the value is then kept as
                    // changed instead of being dropped.
                    try { current = propertyInfo.GetValue(detail); readable = true; }
                    catch (Exception) { }
                }

                // For a line holding Qty 5.00, a sent 5 or "5" is dropped here, while a sent 6 is
                // kept.
                if (readable && SameValue(current, property.Value))
                    continue;

                // Values are cloned so the returned object shares no tokens with line.
                changed.Add(new JProperty(property.Name, property.Value.DeepClone()));
            }

            return changed;
        }

        /// <summary>
        /// Decides whether a sent token equals a property's current value by comparing trimmed
        /// text, with separate rules for null, numbers, dates and booleans.
        /// </summary>
        public static bool SameValue(object current, JToken sent)
        {
            string text = sent == null || sent.Type == JTokenType.Null ? "" : sent.ToString().Trim();
            // A null current value matches only empty text, and empty text matches only a blank
            // string, so sending "" to a numeric property holding 0 counts as a change.
            if (current == null || current is DBNull)
                return text.Length == 0;
            if (text.Length == 0)
                return current is string && ((string)current).Trim().Length == 0;

            // Every numeric type is compared as a decimal, so 5.00m equals "5" and 100 equals
            // "1e2"; text that does not parse as a number counts as a change.
            if (current is decimal || current is double || current is float || current is int || current is long || current is short)
            {
                decimal value;
                return decimal.TryParse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value) && Convert.ToDecimal(current, CultureInfo.InvariantCulture) == value;
            }
            if (current is DateTime)
            {
                // Dates are compared by their date only.
                DateTime value;
                // Parsing uses the invariant culture, and text that does not parse counts as a
                // change.
                return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value) && ((DateTime)current).Date == value.Date;
            }
            if (current is bool)
            {
                bool value;
                // bool.TryParse ignores case, so both "true" and the token text "True" match a
                // true value.
                return bool.TryParse(text, out value) && (bool)current == value;
            }

            // Everything else, including enums, is compared as trimmed text with case respected,
            // so "abc" against "ABC" counts as a change.
            return string.Equals(current.ToString().Trim(), text, StringComparison.Ordinal);
        }

        public static IEnumerable<JProperty> settingOrder(JObject payload)
        {
            List<JProperty> properties = payload.Properties().ToList();

            // Properties named in appliedFirst come first, in that list's order and matched
            // ignoring case, followed by the rest in payload order; Distinct drops the second copy
            // of each property already placed at the front.
            List<JProperty> ordered = appliedFirst.SelectMany(name => properties.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                .Concat(properties)
                .Distinct()
                .ToList();

            // When an item is named, the account is applied after everything else.
            if (!ordered.Any(x => string.Equals(x.Name, "ItemCode", StringComparison.OrdinalIgnoreCase)))
                return ordered;

            // For a payload of Qty, AccNo, ItemCode and DebtorCode, the order is first AccNo,
            // DebtorCode, ItemCode, Qty, and because ItemCode is present it becomes DebtorCode,
            // ItemCode, Qty, AccNo.
            List<JProperty> acc = ordered.Where(x => string.Equals(x.Name, "AccNo", StringComparison.OrdinalIgnoreCase)).ToList();
            return ordered.Except(acc).Concat(acc).ToList();
        }

        /// <summary>
        /// Sets the item's base unit of measure, on its first unit record as well as on the item.
        /// </summary>
        private void setBaseUom(object domain, string baseUom)
        {
            ItemEntity item = domain as ItemEntity;
            if (item == null) return;

            try
            {
                // Index 0 is treated as the base unit record. A validation failure from either
                // assignment is swallowed, so a rejected unit raises no error and setValue moves
                // on.
                item.GetUom(0).Uom = baseUom;
                item.BaseUom = baseUom;
            }
            catch (ItemValidationException) { }
        }

        public static string NothingToSettle(ARPaymentDetails detail)
        {
            // Follows the same choice as the knock-off code: a positive DocKey wins over DocNo.
            // For DocType "RI" and DocKey 42 the message reads "AutoCount found no RI document of
            // key 42 to settle…", and a blank DocType drops the type word even though the
            // knock-off defaulted it.
            if (detail.DocKey.HasValue && detail.DocKey.Value > 0)
                return "AutoCount found no " + (string.IsNullOrEmpty(detail.DocType) ? "" : detail.DocType + " ") + "document of key " + detail.DocKey.Value + " to settle, so the payment was not saved.";

            if (!string.IsNullOrWhiteSpace(detail.DocNo))
                return "AutoCount found no " + (string.IsNullOrEmpty(detail.DocType) ? "" : detail.DocType + " ") + "document " + detail.DocNo.Trim() + " to settle, so the payment was not saved.";

            // Reached when the key is missing or not positive and DocNo is blank.
            return "A Settles line names no document (its key or its number), so the payment was not saved.";
        }

        public void setPaymentVoucherTaxEntityId(CashBook paymentVoucher)
        {
            // A blank DealWith leaves TaxEntityID untouched.
            if (string.IsNullOrEmpty(paymentVoucher.DealWith))
                return;

            // The lookup uses the session given to the constructor; a name it cannot resolve
            // leaves the current TaxEntityID in place instead of clearing it.
            int? taxEntityId = AutoCountHelper.GetTaxEntityIdByName(userSession, paymentVoucher.DealWith);
            if (taxEntityId.HasValue)
                paymentVoucher.TaxEntityID = taxEntityId;
        }
    }
}
