/*
 * Creates or updates a document in the "AR_IV" business object from a JSON payload, through a
 * late-bound object returned by the connector. Submit looks the document up by the payload's
 * DocKey and either opens it for editing or starts a new one. It copies each top-level property
 * onto the header dataset and replaces all detail rows with the "details" array. It then saves and
 * writes DocNo and DocKey back into the payload it returns.
 */
using Brirador.ModuleSources.Databases;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Linq;

namespace VelriRix.Business.SQLAccounting
{
    public class ARInvoiceService
    {
        private Connector connector;

        public ARInvoiceService(Connector connector)
        {
            this.connector = connector;
        }

        public JObject Submit(JObject payload)
        {
            dynamic acc = connector.Connect(false);

            dynamic bo = acc.BizObjects.Find("AR_IV");
            dynamic ds = bo.DataSets.Find("MainDataSet");
            dynamic dt = bo.DataSets.Find("cdsDocDetail");

            var resultDocNo = bo.FindKeyByRef("DocKey", payload["DocKey"]?.ToString());
            // A DBNull result means no document matched the key, so a new one is started.
            // Otherwise the key is set as a parameter and the record is opened and put into edit
            // mode.
            if(Convert.IsDBNull(resultDocNo)) {
                bo.New();
            } else { 
                bo.Params.Find("DocKey").Value = resultDocNo;
                bo.Open();
                bo.Edit();
            }


            foreach (var property in payload.Properties())
            {
                if (property.Name == "details")
                {
                    JArray details = property.Value as JArray;
                    // If "details" is not an array, it falls through and is assigned to a header
                    // field of that name.
                    if (details != null)
                    {
                        // The existing detail rows are deleted first, so the array replaces the
                        // lines rather than merging with them.
                        while (dt.RecordCount != 0)
                        {
                            dt.First();
                            dt.Delete();
                        }
                        foreach (JObject detail in details)
                        {
                            // Each detail takes the payload's DocKey only when that key is
                            // non-empty.
                            if (!string.IsNullOrEmpty(payload["DocKey"]?.ToString()))
                            {
                                detail["DocKey"] = payload["DocKey"]?.ToString();
                            }
                            dt.Append();
                            foreach(var detailProperty in detail.Properties())
                            {
                                dt.FindField(detailProperty.Name).value = detailProperty.Value;
                            }
                            dt.Post();
                        }
                        continue;
                    }
                }
                ds.FindField(property.Name).value = property.Value;
            }

            bo.Save();

            // These are read after Save, so a newly created document also returns its stored
            // number and key.
            payload["DocNo"] = ds.FindField("DocNo").value;
            payload["DocKey"] = ds.FindField("DocKey").value;
            bo.Close();

            return payload;
        }
    }
}
