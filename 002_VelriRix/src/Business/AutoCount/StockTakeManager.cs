/*
 * StockTakeModel.FromPayload turns a request into a checked count. It defaults the dates, requires
 * ItemCode, UOM and a non-negative PhysicalQty, and rejects a repeated item, UOM and batch.
 * StockTakeManager.Create writes that model onto a new stock take and saves it. When asked, it
 * then posts the count to a Stock Adjustment and saves that only if it has lines. Cancel finds a
 * count by key or number and cancels it if it is still live. Both methods report keys and numbers
 * in a StockTakeResult.
 */
using AutoCount.Authentication;
using AutoCount.Stock.StockAdjustment;
using AutoCount.Stock.StockTake;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace VelriRix.Business.AutoCount
{
    public class StockTakeResult
    {
        public long DocKey { get; set; }
        public string DocNo { get; set; }
        /// <summary>Null when the count made no adjustment, or when the request did not
        /// ask for one.</summary>
        public long? AdjustmentDocKey { get; set; }
        public string AdjustmentDocNo { get; set; }
    }

    public class StockTakeManager
    {
        UserSession session;

        public StockTakeManager(UserSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// Save the count, then, if asked, post it to a Stock Adjustment and save that
        /// adjustment when it has any lines.
        /// </summary>
        public StockTakeResult Create(StockTakeModel model)
        {
            StockTake document = StockTakeCommand.Create(session, session.DBSetting).AddNew();

            document.DocDate = model.DocDate;
            document.StockBalanceDate = model.StockBalanceDate;

            // A null optional header value leaves the new document's own value untouched, and the
            // same rule applies to BatchNo, Shelf and Remarks on the lines.
            if (model.Location != null)
            {
                document.Location = model.Location;
            }

            if (model.Description != null)
            {
                document.Description = model.Description;
            }

            if (model.RefDocNo != null)
            {
                document.RefDocNo = model.RefDocNo;
            }

            // Lines are added in payload order, with one detail for each model line.
            foreach (StockTakeLineModel line in model.Details)
            {
                StockTakeDetail detail = document.AddDetail();

                detail.ItemCode = line.ItemCode;
                detail.UOM = line.UOM;

                if (line.BatchNo != null)
                {
                    detail.BatchNo = line.BatchNo;
                }

                detail.PhysicalQty = line.PhysicalQty;

                if (line.Shelf != null)
                {
                    detail.Shelf = line.Shelf;
                }

                if (line.Remarks != null)
                {
                    detail.Remarks = line.Remarks;
                }
            }

            document.Save();

            // DocKey and DocNo are read after Save, so the result carries the values the document
            // holds once saved.
            StockTakeResult result = new StockTakeResult
            {
                DocKey = document.DocKey,
                DocNo = document.DocNo
            };

            // When no adjustment is requested, the adjustment fields stay null.
            if (model.PostToAdjustment)
            {
                StockAdjustment adjustment = document.PostToStockAdjustment();

                // Nothing differed, so there is no adjustment to save.
                if (adjustment != null && adjustment.DetailCount > 0)
                {
                    adjustment.Save();

                    result.AdjustmentDocKey = adjustment.DocKey;
                    result.AdjustmentDocNo = adjustment.DocNo;
                }
            }

            return result;
        }

        /// <summary>
        /// Cancel the count unless it is already cancelled; null when it is not found.
        /// </summary>
        public StockTakeResult Cancel(long? docKey, string docNo)
        {
            StockTakeCommand command = StockTakeCommand.Create(session, session.DBSetting);
            // When both are given, docKey wins over docNo.
            StockTake document = docKey != null ? command.View((long)docKey) : command.View(docNo);

            if (document == null)
            {
                // A count that is not found returns null, not an exception, and the caller must
                // handle it.
                return null;
            }

            // A count already cancelled is left alone, but it still returns the same result, so a
            // repeated cancel does not fail.
            if (!document.Cancelled)
            {
                command.CancelDocument(document.DocKey);
            }

            return new StockTakeResult { DocKey = document.DocKey, DocNo = document.DocNo };
        }
    }

    public class StockTakeModel
    {
        public DateTime DocDate { get; set; }

        /// <summary>The date the physical count was taken as of.</summary>
        public DateTime StockBalanceDate { get; set; }

        public string Location { get; set; }
        public string Description { get; set; }
        public string RefDocNo { get; set; }

        /// <summary>
        /// After the count is saved, post it to a Stock Adjustment.
        /// </summary>
        public bool PostToAdjustment { get; set; }

        public static StockTakeModel FromPayload(JObject payload)
        {
            // DocDate defaults to today, and StockBalanceDate defaults to the resolved DocDate.
            DateTime docDate = PayloadReader.Day(payload, "DocDate") ?? DateTime.Today;

            StockTakeModel model = new StockTakeModel
            {
                DocDate = docDate,
                StockBalanceDate = PayloadReader.Day(payload, "StockBalanceDate") ?? docDate,
                Location = PayloadReader.Text(payload, "Location"),
                Description = PayloadReader.Text(payload, "Description"),
                RefDocNo = PayloadReader.Text(payload, "RefDocNo"),
                PostToAdjustment = PayloadReader.Flag(payload, "PostToAdjustment")
            };

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int lineNumber = 0;

            foreach (JObject line in PayloadReader.Lines(payload))
            {
                lineNumber++;
                string where = "on line " + lineNumber;

                StockTakeLineModel detailline = new StockTakeLineModel
                {
                    ItemCode = PayloadReader.Text(line, "ItemCode"),
                    UOM = PayloadReader.Text(line, "UOM"),
                    BatchNo = PayloadReader.Text(line, "BatchNo"),
                    Shelf = PayloadReader.Text(line, "Shelf"),
                    Remarks = PayloadReader.Text(line, "Remarks")
                };

                if (detailline.ItemCode == null)
                    throw PayloadReader.Missing("ItemCode", where);

                if (detailline.UOM == null)
                    throw PayloadReader.Missing("UOM", where);

                // The value can come from PhysicalQty or from its alias CountedQty, and
                // PhysicalQty is checked first.
                decimal? counted = PayloadReader.Number(line, "PhysicalQty", "CountedQty");

                if (counted == null)
                    throw PayloadReader.Missing("PhysicalQty", where);

                // Zero is allowed as a count of nothing on hand, but a negative count is rejected.
                if (counted < 0)
                    throw PayloadReader.Invalid("PhysicalQty", "cannot be less than zero " + where);

                detailline.PhysicalQty = counted.Value;

                // The key joins ItemCode, UOM and BatchNo with a separator, so that "AB"+"C" and
                // "A"+"BC" differ, and compares them in any case. For example, A1/PCS and a1/pcs,
                // both with no batch, collide and are reported as counted twice.
                if (!seen.Add(detailline.ItemCode + "\u001F" + detailline.UOM + "\u001F" + detailline.BatchNo))
                    throw PayloadReader.Invalid("ItemCode", "'" + detailline.ItemCode + "' is counted twice (" + where + ")");

                model.Details.Add(detailline);
            }

            // A request with no lines at all is rejected.
            if (model.Details.Count == 0)
                throw PayloadReader.Missing("details", "(at least one item counted)");

            return model;
        }

        public List<StockTakeLineModel> Details { get; set; } = new List<StockTakeLineModel>();
    }

    public class StockTakeLineModel
    {
        public string ItemCode { get; set; }
        public string UOM { get; set; }
        public string BatchNo { get; set; }

        /// <summary>The counted figure - AutoCount's <c>PhysicalQty</c>.</summary>
        public decimal PhysicalQty { get; set; }

        public string Shelf { get; set; }
        public string Remarks { get; set; }
    }
}
