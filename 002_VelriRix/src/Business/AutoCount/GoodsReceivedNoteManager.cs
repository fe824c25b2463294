using AutoCount.Authentication;
using AutoCount.Document;
using AutoCount.Invoicing.Purchase;
using AutoCount.Invoicing.Purchase.GoodsReceivedNote;
using VelriRix.Business.Brirador;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace VelriRix.Business.AutoCount
{
    public class GoodsReceivedNoteManager
    {
        UserSession session;

        public GoodsReceivedNoteManager(UserSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// Save a GRN manually: pull the chosen quantities across from the purchase orders.
        /// </summary>
        public GoodsReceivedNote Create(GoodsReceivedNoteModel grn)
        {
            GoodsReceivedNote document = GoodsReceivedNoteCommand.Create(session, session.DBSetting).AddNew();

            document.CreditorCode = grn.CreditorCode;
            document.DocDate = grn.DocDate;
            document.SupplierDONo = grn.SupplierDONo;

            foreach (GoodsReceivedNoteDetailModel line in grn.Details)
            {
                if (!document.PartialTransfer(TransferFrom.PurchaseOrder, line.PODocNo, line.ItemCode,
                    line.UOM, line.QuantityToTransfer, line.FOCQuantityToTransfer))
                {
                    throw new ConnectorException("validation", line.ItemCode + " (" + line.UOM + ") could not be received against " + line.PODocNo +
                        ": check that the order is this supplier's, is not cancelled, and still has it to come.", "details");
                }
            }

            document.Save();
            return document;
        }

        /// <summary>
        /// Record stock received. A line naming a purchase order is transferred from that
        /// order; a line without one is a value-only line whose cells are set on a new
        /// detail row. A line that cannot be transferred stops the save and is named.
        /// </summary>
        public GoodsReceivedNote Receive(GoodsReceivedNoteModel grn)
        {
            GoodsReceivedNote document = GoodsReceivedNoteCommand.Create(session, session.DBSetting).AddNew();

            document.CreditorCode = grn.CreditorCode;
            document.DocDate = grn.DocDate;

            if (grn.SupplierDONo != null)
            {
                document.SupplierDONo = grn.SupplierDONo;
            }

            if (grn.Ref != null)
            {
                document.Ref = grn.Ref;
            }
            document.Description = grn.Description ?? "";

            // A line with no PODocNo is value-only: its cells land on a new detail row
            // and nothing is transferred from an order.
            DocumentSetValueService valueOnlyLines = new DocumentSetValueService(session);

            int lineNumber = 0;

            foreach (GoodsReceivedNoteDetailModel line in grn.Details)
            {
                lineNumber++;

                if (line.PODocNo == null)
                {
                    valueOnlyLines.setValue(document.AddDetail(), line.Line);
                    continue;
                }

                if (!document.PartialTransfer(TransferFrom.PurchaseOrder, line.PODocNo, line.ItemCode,
                    line.UOM, line.QuantityToTransfer, line.FOCQuantityToTransfer))
                {
                    throw new ConnectorException("validation", "Line " + lineNumber +
                        " could not be received against " + line.PODocNo +
                        ": check that the order is this supplier's, is not cancelled, and still has " +
                        line.ItemCode + " (" + line.UOM + ") to come.", "details");
                }
            }

            document.Save();
            return document;
        }
    }

    /// <summary>
    /// A Goods Received Note as the connector sees it.
    /// </summary>
    public class GoodsReceivedNoteModel
    {
        /// <summary>The supplier's creditor code.</summary>
        public string CreditorCode { get; set; }

        /// <summary>The GRN's own date.</summary>
        public DateTime DocDate { get; set; }

        /// <summary>The supplier's delivery-order number.</summary>
        public string SupplierDONo { get; set; }

        /// <summary>A free-text header description.</summary>
        public string Description { get; set; }

        /// <summary>A free-text header reference.</summary>
        public string Ref { get; set; }

        /// <summary>
        /// Build a GRN from a request payload, names read whatever their case.
        ///
        /// A line with a <c>PODocNo</c> is a quantity received against that purchase
        /// order and must carry its <c>UOM</c>. A line without one is a value-only line,
        /// its remaining cells kept in <c>Line</c>.
        /// </summary>
        public static GoodsReceivedNoteModel FromPayload(JObject payload)
        {
            GoodsReceivedNoteModel model = new GoodsReceivedNoteModel
            {
                CreditorCode = PayloadReader.Text(payload, "CreditorCode"),
                DocDate = PayloadReader.Day(payload, "DocDate") ?? DateTime.Today,
                SupplierDONo = PayloadReader.Text(payload, "SupplierDONo"),
                Description = PayloadReader.Text(payload, "Description"),
                Ref = PayloadReader.Text(payload, "Ref")
            };

            if (model.CreditorCode == null)
                throw PayloadReader.Missing("CreditorCode");

            int lineNumber = 0;

            foreach (JObject line in PayloadReader.Lines(payload))
            {
                lineNumber++;
                string where = "on line " + lineNumber;

                GoodsReceivedNoteDetailModel detailline = new GoodsReceivedNoteDetailModel
                {
                    PODocNo = PayloadReader.Text(line, "PODocNo", "FromDocNo"),
                    ItemCode = PayloadReader.Text(line, "ItemCode"),
                    UOM = PayloadReader.Text(line, "UOM"),
                    QuantityToTransfer = PayloadReader.Number(line, "Qty", "QuantityToTransfer") ?? 0,
                    FOCQuantityToTransfer = PayloadReader.Number(line, "FOCQty", "FOCQuantityToTransfer") ?? 0
                };

                if (detailline.ItemCode == null)
                    throw PayloadReader.Missing("ItemCode", where);

                if (detailline.PODocNo != null && detailline.UOM == null)
                    throw PayloadReader.Missing("UOM", where + " (the purchase order line's)");

                if (detailline.PODocNo == null)
                {
                    // A value-only line: its remaining cells, less the line key and the
                    // transfer names, ride across as the line's own.
                    JObject named = DocumentSetValueService.WithoutLineKey(line);
                    string[] transferOnly = { "PODocNo", "FromDocNo", "QuantityToTransfer", "FOCQuantityToTransfer" };

                    foreach (JProperty stripped in named.Properties().Where(x => transferOnly.Contains(x.Name, StringComparer.OrdinalIgnoreCase)).ToList())
                        stripped.Remove();

                    detailline.Line = named;
                }

                if (detailline.QuantityToTransfer < 0 || detailline.FOCQuantityToTransfer < 0)
                    throw PayloadReader.Invalid("Qty", "cannot be less than zero " + where);

                if (detailline.QuantityToTransfer == 0 && detailline.FOCQuantityToTransfer == 0)
                    throw PayloadReader.Invalid("Qty", "must be more than zero " + where);

                model.Details.Add(detailline);
            }

            if (model.Details.Count == 0)
                throw PayloadReader.Missing("details", "(at least one line received)");

            return model;
        }

        public List<GoodsReceivedNoteDetailModel> Details { get; set; } = new List<GoodsReceivedNoteDetailModel>();
    }

    /// <summary>
    /// A GRN line as the connector sees it: either a quantity received against a
    /// purchase order, or a value-only line carrying its own cells.
    /// </summary>
    public class GoodsReceivedNoteDetailModel
    {
        /// <summary>The purchase order to receive against; null marks a value-only line,
        /// which takes its cells from <c>Line</c>.</summary>
        public string PODocNo { get; set; }
        public string ItemCode { get; set; }
        public string UOM { get; set; }
        public decimal QuantityToTransfer { get; set; }
        public decimal FOCQuantityToTransfer { get; set; }

        /// <summary>
        /// A value-only line's cells as sent, less the line key and the transfer names.
        /// Null on a purchase-order line.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public JObject Line { get; set; }
    }
}
