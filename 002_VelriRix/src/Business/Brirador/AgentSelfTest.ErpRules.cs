/*
 * Registers self-test checks for the ERP command rules and for parsing operations payloads.
 * ErpRuleChecks builds one synthetic connection whose Documents map lists the operations allowed
 * per document type. It then passes hand-built command bodies through ErpCommandHandler.Validate,
 * expecting each to be accepted or refused with a "policy" or "validation" kind. It also exercises
 * the AutoCountManager credit-note helpers, the debtor control-account check and KeyFor. Finally
 * it chains to OperationsPayloadChecks, which parses goods received notes, stock takes and payload
 * keys directly, and to ReportRuleChecks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using VelriRix.Business.AutoCount;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace VelriRix.Business.Brirador
{
    public static partial class AgentSelfTest
    {
        /// <summary>
        /// Every allow and refuse call captures the same connection object, so the Documents
        /// entries must be filled in before the first of them runs. Adding an operation to a set
        /// there changes the outcome of the checks that expect it to be refused.
        /// </summary>
        private static void ErpRuleChecks(Runner r)
        {
            // The connection carries an AutoCount section; the "connection without autocount"
            // check near the end shows that Validate is expected to refuse a connection that lacks
            // one.
            var connection = new BriradorConnectionConfig
            {
                Name = "autocount",
                AutoCount = SyntheticAutoCount()
            };
            // Document type maps to its allowed operations, held in HashSets with the default
            // ordinal comparer. Gaps are deliberate: BankRecon has no update, GoodsReceivedNote
            // has no update and ARDebtor has no cancel, so those combinations are expected to be
            // refused below.
            connection.Documents["ARDebtor"] = new HashSet<string> { "create", "update" };
            connection.Documents["Quotation"] = new HashSet<string> { "create", "update", "cancel" };
            connection.Documents["ARInvoice"] = new HashSet<string> { "create", "update", "cancel" };
            connection.Documents["PurchaseOrder"] = new HashSet<string> { "create", "update", "cancel" };
            connection.Documents["BankRecon"] = new HashSet<string> { "create", "cancel" };
            // Payroll is listed for create, yet a create of Payroll is still expected to be
            // refused as policy, so being on this allowlist is not enough by itself.
            connection.Documents["Payroll"] = new HashSet<string> { "create" };
            connection.Documents["GoodsReceivedNote"] = new HashSet<string> { "create", "cancel" };
            connection.Documents["APPayment"] = new HashSet<string> { "create", "cancel" };
            connection.Documents["StockTake"] = new HashSet<string> { "create", "cancel" };

            // Builds the command envelope. For example, command("update","ARInvoice",{docKey:77})
            // yields {"operation":"update","model":{"type":"ARInvoice","payload":{"docKey":77}}}.
            Func<string, string, JObject, JObject> command = (operation, type, payload) => new JObject
            {
                ["operation"] = operation,
                ["model"] = new JObject { ["type"] = type, ["payload"] = payload }
            };
            // Same envelope plus model.cancelled set to the boolean true. A cancel without it, or
            // with the string "true", is expected to be refused, and so is a create that carries
            // it.
            Func<string, string, JObject, JObject> amend = (operation, type, payload) =>
            {
                var body = command(operation, type, payload);
                body["model"]["cancelled"] = true;
                return body;
            };

            // allow passes when Validate returns a non-null result; refuse expects Validate to
            // throw with the named kind.
            Action<string, JObject> allow = (name, body) =>
                r.Check("erp allows: " + name, () => ErpCommandHandler.Validate(connection, body) != null);
            Action<string, string, JObject> refuse = (name, kind, body) =>
                r.Throws("erp refuses: " + name, kind, () => ErpCommandHandler.Validate(connection, body));

            // A create may carry header fields and a details array whose numbers are sent as text.
            allow("create ARInvoice with details", command("create", "ARInvoice", JObject.Parse(
                "{\"DebtorCode\":\"300-T003\",\"DocDate\":\"2026-10-02\",\"details\":[{\"ItemCode\":\"CAT6-305\",\"Qty\":\"4\",\"UnitPrice\":\"285.00\"}]}")));
            // A docKey that is present but null does not count as a key on create, unlike the
            // DocKey of 5 refused further down.
            allow("create with an empty docKey", command("create", "ARInvoice", JObject.Parse(
                "{\"docKey\":null,\"DebtorCode\":\"300-T003\"}")));

            // An update names its record by the key for its type, docKey for documents and accNo
            // for ARDebtor, matching what KeyFor returns.
            allow("update ARInvoice header by docKey", command("update", "ARInvoice", JObject.Parse(
                "{\"docKey\":77,\"Description\":\"x\"}")));
            allow("update ARDebtor by accNo", command("update", "ARDebtor", JObject.Parse(
                "{\"accNo\":\"300-T003\",\"CompanyName\":\"x\"}")));

            // A cancel carries only the key, optionally with docNo. Any other property is expected
            // to be refused as policy.
            allow("cancel Quotation by docKey", amend("cancel", "Quotation", JObject.Parse(
                "{\"docKey\":7}")));
            allow("create PurchaseOrder with details", command("create", "PurchaseOrder", JObject.Parse(
                "{\"CreditorCode\":\"400-B001\",\"details\":[{\"ItemCode\":\"AP-WIFI6\",\"Qty\":\"20\"}]}")));
            allow("cancel PurchaseOrder by docKey", amend("cancel", "PurchaseOrder", JObject.Parse(
                "{\"docKey\":9}")));
            allow("cancel ARInvoice by docKey with docNo (amendment)", amend("cancel", "ARInvoice", JObject.Parse(
                "{\"docKey\":7,\"docNo\":\"IV-00012\"}")));
            // The same property under two casings is accepted when both values are equal; with
            // different values it is refused as validation.
            allow("create ARDebtor naming CompanyName twice with one value", command("create", "ARDebtor", JObject.Parse(
                "{\"CompanyName\":\"Tan Brothers\",\"companyName\":\"Tan Brothers\",\"controlAccount\":\"300-0000\"}")));

            allow("create BankRecon ticking bank transactions", command("create", "BankRecon", JObject.Parse(
                "{\"AccNo\":\"310-1000\",\"BankStatementDate\":\"2026-10-31\",\"details\":[{\"BankTransKey\":\"2\"}]}")));
            allow("cancel BankRecon by docKey", amend("cancel", "BankRecon", JObject.Parse(
                "{\"docKey\":4}")));

            // Refused because the BankRecon set holds only create and cancel.
            refuse("update of a BankRecon (not on the allowlist)", "policy", command("update", "BankRecon", JObject.Parse(
                "{\"docKey\":4}")));

            // On create even the capitalised DocKey is refused. On update, the capitalised form
            // does not stand in for docKey.
            refuse("create carrying docKey", "policy", command("create", "ARInvoice", JObject.Parse(
                "{\"DocKey\":5}")));
            refuse("create with cancelled", "policy", amend("create", "ARInvoice", new JObject()));
            // Built by hand because neither helper sets model.deleted; a deleted flag is expected
            // to be refused even on an otherwise valid update.
            refuse("deleted flag", "policy", JObject.Parse(
                "{\"operation\":\"update\",\"model\":{\"type\":\"ARInvoice\",\"deleted\":true,\"payload\":{\"docKey\":7}}}"));
            refuse("update without docKey", "policy", command("update", "ARInvoice", JObject.Parse(
                "{\"Description\":\"x\"}")));
            refuse("update with docKey in the wrong case", "policy", command("update", "ARInvoice", JObject.Parse(
                "{\"DocKey\":7}")));
            // Lines carrying DtlKey name existing lines, and a line without one is accepted
            // alongside them. An empty details array, or entries that are not objects, is refused
            // as validation rather than policy.
            allow("update ARInvoice lines by their key", command("update", "ARInvoice", JObject.Parse(
                "{\"docKey\":7,\"details\":[{\"DtlKey\":\"9001\",\"Qty\":\"5\"},{\"ItemCode\":\"CAT6-305\",\"Qty\":\"1\"}]}")));
            refuse("update leaving no lines", "validation", command("update", "ARInvoice", JObject.Parse(
                "{\"docKey\":7,\"details\":[]}")));
            refuse("update with details that are not lines", "validation", command("update", "ARInvoice", JObject.Parse(
                "{\"docKey\":7,\"details\":[\"x\"]}")));
            // A docKey given as non-numeric text is a validation refusal, whereas digits in text
            // pass PayloadReader.Key below.
            refuse("update with a non-numeric docKey", "validation", command("update", "ARInvoice", JObject.Parse(
                "{\"docKey\":\"abc\"}")));
            // For ARDebtor the key is accNo, and a docKey does not stand in for it.
            refuse("update ARDebtor without accNo", "policy", command("update", "ARDebtor", JObject.Parse(
                "{\"docKey\":7}")));

            refuse("cancel with more than the key and docNo", "policy", amend("cancel", "Quotation", JObject.Parse(
                "{\"docKey\":7,\"Description\":\"x\"}")));
            // docNo is matched case-sensitively, and it is accepted only together with the key.
            refuse("cancel with docNo in the wrong case", "policy", amend("cancel", "ARInvoice", JObject.Parse(
                "{\"docKey\":7,\"DocNo\":\"IV-00012\"}")));
            refuse("cancel with docNo but no key", "policy", amend("cancel", "ARInvoice", JObject.Parse(
                "{\"docNo\":\"IV-00012\"}")));
            refuse("cancel without cancelled", "policy", command("cancel", "Quotation", JObject.Parse(
                "{\"docKey\":7}")));
            refuse("cancel with cancelled as a string", "policy", JObject.Parse(
                "{\"operation\":\"cancel\",\"model\":{\"type\":\"Quotation\",\"cancelled\":\"true\",\"payload\":{\"docKey\":7}}}"));
            // "delete" is not an operation the handler knows, whatever the allowlist holds.
            refuse("unknown operation", "policy", command("delete", "ARInvoice", JObject.Parse(
                "{\"docKey\":7}")));
            refuse("operation not on the allowlist", "policy", amend("cancel", "ARDebtor", JObject.Parse(
                "{\"accNo\":\"300-T003\"}")));
            // SalesOrder has no Documents entry at all, while Payroll has one but is refused
            // anyway.
            refuse("type not on the allowlist", "policy", command("create", "SalesOrder", new JObject()));
            refuse("an allowed type the connector does not write", "policy", command("create", "Payroll", new JObject()));
            // The lookup delegate returns "CN-00007" only for exactly the SQL "SELECT DocNo FROM
            // CN WHERE DocKey=?" with key 7, and null otherwise. The check therefore passes only
            // if FillCancelDocNo builds that query from the body's type and payload docKey and
            // writes the result into payload.docNo.
            r.Check("erp cancel of a credit note by key reads its number", () =>
            {
                var doneBody = new JObject { ["type"] = "CN", ["cancelled"] = true };
                doneBody["payload"] = new JObject { ["docKey"] = 7 };
                AutoCountManager.FillCancelDocNo(doneBody, (sql, docKey) =>
                    sql == "SELECT DocNo FROM CN WHERE DocKey=?" && docKey == 7 ? "CN-00007" : null);
                return doneBody["payload"]["docNo"]?.ToString() == "CN-00007";
            });
            // The invoice lookup returns null for every invoice number and debtor, and
            // PlanApplyToInvoice is expected to refuse that as validation.
            r.Throws("erp refuses: a credit note applied to an invoice the customer does not have open", "validation",
                () => AutoCountManager.PlanApplyToInvoice(JObject.Parse(
                    "{\"DebtorCode\":\"300-P001\",\"OurInvoiceNo\":\"I-404\",\"applyToInvoice\":true}"),
                    (no, debtor) => null));
            // applyToInvoice is not a column of CN, so it has to leave the payload once it has been
            // read, or it reaches AutoCount as a property no CN has.
            r.Check("erp credit note applies to its open invoice, without the flag reaching AutoCount", () =>
            {
                // The lookup returns DocKey 54 with an Outstanding of 2, and the check expects the
                // plan to carry DocKey 54.
                var body = JObject.Parse(
                    "{\"DebtorCode\":\"300-P001\",\"OurInvoiceNo\":\"I-000001\",\"applyToInvoice\":true}");
                var applied = AutoCountManager.PlanApplyToInvoice(body, (no, debtor) =>
                    new AutoCountManager.InvoiceToApply { InvoiceNo = no, DocKey = 54, Outstanding = 2 });
                return applied != null && applied.DocKey == 54 && body["applyToInvoice"] == null;
            });
            // The lookup delegate yields DBNull.Value for every query. With account "300-0000" for
            // a customer, CheckControlAccount is expected to throw a validation refusal. The
            // object type argument is used only to reach the static method.
            r.Throws("erp refuses: a customer filed under cash and bank", "validation", () =>
                VelriRix.Business.AutoCount.Service.DebtorCreditorService<object>.CheckControlAccount(
                    "300-0000", "SDC", "customer", x => DBNull.Value));
            refuse("duplicate keys differing by case", "validation", command("create", "ARInvoice", JObject.Parse(
                "{\"Description\":\"a\",\"description\":\"b\"}")));
            // This connection has a SQL connection string but no AutoCount section, so the refusal
            // comes from the connection rather than from the empty payload.
            r.Throws("erp refuses: connection without autocount", "policy", () =>
                ErpCommandHandler.Validate(new BriradorConnectionConfig { Name = "sql-only", SqlConnectionString = SyntheticSql },
                    command("create", "ARInvoice", new JObject())));
            // Key names are case-sensitive as returned: payloads must use exactly "accNo",
            // "itemCode" or "docKey", as the wrong-case refusals above show.
            r.Check("erp key per type", () =>
                ErpCommandHandler.KeyFor("ARDebtor") == "accNo" &&
                ErpCommandHandler.KeyFor("APCreditor") == "accNo" &&
                ErpCommandHandler.KeyFor("Item") == "itemCode" &&
                ErpCommandHandler.KeyFor("Quotation") == "docKey");

            // Each goods received line names its purchase order through PODocNo.
            allow("create GoodsReceivedNote against an order", command("create", "GoodsReceivedNote", JObject.Parse(
                "{\"CreditorCode\":\"400-B001\",\"SupplierDONo\":\"DO-7781\",\"details\":[{\"PODocNo\":\"PO-000871\",\"ItemCode\":\"PVC-050-D\",\"UOM\":\"LEN\",\"Qty\":\"120\"}]}")));
            allow("cancel GoodsReceivedNote by docKey", amend("cancel", "GoodsReceivedNote", JObject.Parse(
                "{\"docKey\":12}")));
            // An APPayment carries two lists: details for the payment methods and amounts, and
            // paymentDetails for the bills being paid.
            allow("create APPayment with its lines and the bills it pays", command("create", "APPayment", JObject.Parse(
                "{\"CreditorCode\":\"400-B001\",\"details\":[{\"PaymentMethod\":\"BANK\",\"PaymentAmt\":\"14200.00\"}],\"paymentDetails\":[{\"DocType\":\"PB\",\"DocNo\":\"PI-004131\",\"Amount\":\"14200.00\"}]}")));
            allow("cancel APPayment by docKey", amend("cancel", "APPayment", JObject.Parse(
                "{\"docKey\":31}")));
            allow("create StockTake", command("create", "StockTake", JObject.Parse(
                "{\"Location\":\"HQ\",\"PostToAdjustment\":true,\"details\":[{\"ItemCode\":\"CEM-OPC-50\",\"UOM\":\"BAG\",\"PhysicalQty\":16}]}")));
            allow("cancel StockTake by docKey", amend("cancel", "StockTake", JObject.Parse(
                "{\"docKey\":5}")));

            // Refused because the GoodsReceivedNote set holds only create and cancel.
            refuse("update GoodsReceivedNote (not on its allowlist)", "policy", command("update", "GoodsReceivedNote", JObject.Parse(
                "{\"docKey\":12,\"Description\":\"x\"}")));

            r.Check("erp key for the new documents", () =>
                ErpCommandHandler.KeyFor("GoodsReceivedNote") == "docKey" &&
                ErpCommandHandler.KeyFor("APPayment") == "docKey" &&
                ErpCommandHandler.KeyFor("StockTake") == "docKey");

            // These run after every ERP check, against the same runner.
            OperationsPayloadChecks(r);
            ReportRuleChecks(r);
        }

        /// <summary>
        /// Calls the model parsers and PayloadReader directly, without going through Validate or a
        /// connection.
        /// </summary>
        private static void OperationsPayloadChecks(Runner r)
        {
            // Property names are matched whatever their case (creditorcode, Details, itemCode,
            // uom), and CreditorCode is trimmed of spaces. Qty given as text "120" becomes 120,
            // and QuantityToTransfer is read directly. FOCQty becomes FOCQuantityToTransfer, and
            // it is 0 when absent.
            r.Check("goods received: read, names in any case, numbers as text", () =>
            {
                var note = GoodsReceivedNoteModel.FromPayload(JObject.Parse(
                    "{\"creditorcode\":\" 400-B001 \",\"DocDate\":\"2026-10-10\",\"SupplierDONo\":\"DO-7781\",\"Description\":\"Morning lorry\",\"Details\":[" +
                    "{\"PODocNo\":\"PO-000871\",\"ItemCode\":\"PVC-050-D\",\"UOM\":\"LEN\",\"Qty\":\"120\"}," +
                    "{\"FromDocNo\":\"PO-000871\",\"itemCode\":\"BRC-A10\",\"uom\":\"PCS\",\"QuantityToTransfer\":18.5,\"FOCQty\":1}]}"));
                return note.CreditorCode == "400-B001"
                    && note.DocDate == new DateTime(2026, 10, 10)
                    && note.SupplierDONo == "DO-7781"
                    && note.Description == "Morning lorry"
                    && note.Details.Count == 2
                    && note.Details[0].PODocNo == "PO-000871" && note.Details[0].QuantityToTransfer == 120
                    && note.Details[0].FOCQuantityToTransfer == 0
                    && note.Details[1].ItemCode == "BRC-A10" && note.Details[1].UOM == "PCS"
                    && note.Details[1].QuantityToTransfer == 18.5m && note.Details[1].FOCQuantityToTransfer == 1;
            });
            // A date keeps the day the sender wrote, whatever the time zone this machine is in.
            r.Check("goods received: a date keeps the day it was written as, whatever this PC's time zone", () =>
            {
                // DateParseHandling.None keeps DocDate as the written text with its +08:00 offset.
                // A default parse would turn it into a DateTime converted to local time, which
                // could move the day; here the expected result is day 5 either way.
                var parsed = JsonConvert.DeserializeObject<JObject>(
                    "{\"CreditorCode\":\"400-B001\",\"DocDate\":\"2026-10-05T00:00:00.000+08:00\",\"details\":[{\"PODocNo\":\"PO-1\",\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"Qty\":1}]}",
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                return GoodsReceivedNoteModel.FromPayload(parsed).DocDate == new DateTime(2026, 10, 5);
            });
            r.Check("goods received: without a date it is today's", () =>
                GoodsReceivedNoteModel.FromPayload(JObject.Parse(
                    "{\"CreditorCode\":\"400-B001\",\"details\":[{\"PODocNo\":\"PO-1\",\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"Qty\":1}]}")).DocDate == DateTime.Today);

            // Wraps FromPayload in a Throws that expects the kind "validation".
            Action<string, string> expects = (name, json) => r.Throws("goods received refuses: " + name, "validation",
                () => GoodsReceivedNoteModel.FromPayload(JObject.Parse(json)));
            // Each case changes one thing from an otherwise valid note: no creditor, an empty
            // list, no unit, a zero or negative quantity, a non-numeric quantity, an unparseable
            // date, or details that are an object rather than an array.
            expects("no supplier",
                "{\"details\":[{\"PODocNo\":\"PO-1\",\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"Qty\":1}]}");
            expects("no lines",
                "{\"CreditorCode\":\"400-B001\",\"details\":[]}");
            // PODocNo is optional on a line, and Line keeps the original properties as sent.
            r.Check("goods received: a line without its order is received as typed", () =>
            {
                var only = GoodsReceivedNoteModel.FromPayload(JObject.Parse(
                    "{\"CreditorCode\":\"400-B001\",\"details\":[{\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"Qty\":1}]}")).Details.Single();
                return only.PODocNo == null && (string)only.Line["ItemCode"] == "A" && (string)only.Line["UOM"] == "PCS";
            });
            expects("a line without a unit",
                "{\"CreditorCode\":\"400-B001\",\"details\":[{\"PODocNo\":\"PO-1\",\"ItemCode\":\"A\",\"Qty\":1}]}");
            expects("a line of nothing",
                "{\"CreditorCode\":\"400-B001\",\"details\":[{\"PODocNo\":\"PO-1\",\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"Qty\":0}]}");
            expects("a quantity below zero",
                "{\"CreditorCode\":\"400-B001\",\"details\":[{\"PODocNo\":\"PO-1\",\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"Qty\":-2}]}");
            expects("a quantity that is not a number",
                "{\"CreditorCode\":\"400-B001\",\"details\":[{\"PODocNo\":\"PO-1\",\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"Qty\":\"ten\"}]}");
            expects("a date that is not one",
                "{\"CreditorCode\":\"400-B001\",\"DocDate\":\"soon\",\"details\":[{\"PODocNo\":\"PO-1\",\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"Qty\":1}]}");
            expects("lines that are not a list",
                "{\"CreditorCode\":\"400-B001\",\"details\":{\"PODocNo\":\"PO-1\"}}");
            // A line without Qty is expected to raise a ConnectorException whose Column is "Qty"
            // and whose message counts lines from one. The check returns false if FromPayload
            // returns normally.
            r.Check("goods received: the refusal names the property", () =>
            {
                try
                {
                    GoodsReceivedNoteModel.FromPayload(JObject.Parse(
                        "{\"CreditorCode\":\"400-B001\",\"details\":[{\"PODocNo\":\"PO-1\",\"ItemCode\":\"A\",\"UOM\":\"PCS\"}]}"));
                }
                catch (ConnectorException err)
                {
                    return err.Column == "Qty" && err.Message.Contains("line 1");
                }
                return false;
            });

            // The counted quantity and its unit are required, and so is the item.
            r.Check("stock take: read, a count of zero is a count", () =>
            {
                // CountedQty is read as the physical quantity, and a count of zero is valid,
                // unlike a goods received quantity of zero. StockBalanceDate defaults to DocDate.
                // The same item may appear twice when the batch numbers differ.
                var take = StockTakeModel.FromPayload(JObject.Parse(
                    "{\"DocDate\":\"2026-10-10\",\"Location\":\"HQ\",\"Description\":\"October count\",\"RefDocNo\":\"CNT-0007\",\"PostToAdjustment\":true,\"details\":[" +
                    "{\"ItemCode\":\"CEM-OPC-50\",\"UOM\":\"BAG\",\"PhysicalQty\":\"16\",\"Shelf\":\"A2\",\"Remarks\":\"2 torn\"}," +
                    "{\"ItemCode\":\"WPT-20\",\"UOM\":\"BAG\",\"CountedQty\":0}," +
                    "{\"ItemCode\":\"PNT-WHT-18\",\"UOM\":\"PAIL\",\"BatchNo\":\"B2409\",\"PhysicalQty\":4}," +
                    "{\"ItemCode\":\"PNT-WHT-18\",\"UOM\":\"PAIL\",\"BatchNo\":\"B2410\",\"PhysicalQty\":9}]}"));
                return take.DocDate == new DateTime(2026, 10, 10)
                    && take.StockBalanceDate == take.DocDate
                    && take.Location == "HQ" && take.Description == "October count" && take.RefDocNo == "CNT-0007"
                    && take.PostToAdjustment
                    && take.Details.Count == 4
                    && take.Details[0].PhysicalQty == 16 && take.Details[0].Shelf == "A2" && take.Details[0].Remarks == "2 torn"
                    && take.Details[1].PhysicalQty == 0 && take.Details[1].BatchNo == null
                    && take.Details[2].BatchNo == "B2409" && take.Details[3].BatchNo == "B2410";
            });
            // PostToAdjustment is false when absent, an explicit StockBalanceDate is kept as
            // given, and Location is null when absent.
            r.Check("stock take: not posted unless asked, and the balance day can differ from the count's", () =>
            {
                var take = StockTakeModel.FromPayload(JObject.Parse(
                    "{\"DocDate\":\"2026-10-10\",\"StockBalanceDate\":\"2026-09-30\",\"details\":[{\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"PhysicalQty\":1}]}"));
                return !take.PostToAdjustment && take.StockBalanceDate == new DateTime(2026, 9, 30) && take.Location == null;
            });
            Action<string, string> takeRefuses = (name, json) => r.Throws("stock take refuses: " + name, "validation",
                () => StockTakeModel.FromPayload(JObject.Parse(json)));
            // Each refusal changes one thing: no details, no count, a negative count, no item, or
            // no unit.
            takeRefuses("no lines", "{\"Location\":\"HQ\"}");
            takeRefuses("a line without a count", "{\"details\":[{\"ItemCode\":\"A\",\"UOM\":\"PCS\"}]}");
            takeRefuses("a count below zero", "{\"details\":[{\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"PhysicalQty\":-1}]}");
            takeRefuses("a line without an item", "{\"details\":[{\"UOM\":\"PCS\",\"PhysicalQty\":1}]}");
            takeRefuses("a line without a unit", "{\"details\":[{\"ItemCode\":\"A\",\"PhysicalQty\":1}]}");
            // "A" and "a" with the same unit and no batch are taken as the same item counted
            // twice, so item codes are compared without regard to case.
            takeRefuses("the same item counted twice", "{\"details\":[{\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"PhysicalQty\":1},{\"ItemCode\":\"a\",\"UOM\":\"PCS\",\"PhysicalQty\":2}]}");
            // The post flag must read as yes or no; other text is refused.
            takeRefuses("a post flag that is neither yes nor no",
                "{\"PostToAdjustment\":\"maybe\",\"details\":[{\"ItemCode\":\"A\",\"UOM\":\"PCS\",\"PhysicalQty\":1}]}");

            // Key returns a nullable number. 77 and "78" become 77 and 78, while a null value and
            // an absent property both give null.
            r.Check("payload key: a number, digits in text, or nothing", () =>
                PayloadReader.Key(JObject.Parse("{\"docKey\":77}"), "docKey") == 77 &&
                PayloadReader.Key(JObject.Parse("{\"docKey\":\"78\"}"), "docKey") == 78 &&
                PayloadReader.Key(JObject.Parse("{\"docKey\":null}"), "docKey") == null &&
                PayloadReader.Key(JObject.Parse("{\"docNo\":\"GR-1\"}"), "docKey") == null);
            // Text that is not all digits is a validation refusal rather than a null.
            r.Throws("payload key refuses text that is not a number", "validation", () =>
                PayloadReader.Key(JObject.Parse("{\"docKey\":\"GR-1\"}"), "docKey"));
        }
    }
}
