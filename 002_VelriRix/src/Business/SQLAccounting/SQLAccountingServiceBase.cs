/*
 * Exchanges data between JSON and the SQL Accounting business objects reached through the shared
 * Connector, using late-bound dynamic calls. The read methods run SQL through
 * DBManager.NewDataSet, turn the rows into a JArray with prepareJSON and then free the dataset.
 * Submit can first build a unique customer or supplier code from those reads. It then finds or
 * creates the record named by the payload, writes scalar properties to the main dataset and array
 * properties to child datasets, saves, and writes the resulting keys back into the payload.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using System.Runtime.InteropServices;
using NLog;

namespace VelriRix.Business.SQLAccounting
{
    public class SQLAccountingServiceBase
    {
        /// <summary>
        /// Dataset field names. Payload property names are matched against them after upper-casing,
        /// so a payload may spell them in any case.
        /// </summary>
        private const string DOCKEY = "DOCKEY";
        private const string DOCNO = "DOCNO";
        private const string CODE = "CODE";

        /// <summary>
        /// Every public method calls Connect on this connector before using the business-object
        /// API, and Submit may Kill it first.
        /// </summary>
        private Connector connector;

        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public SQLAccountingServiceBase(Connector connector)
        {
            this.connector = connector;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a SQL string literal, so O'Neil
        /// becomes O''Neil. A null value gives null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Lists active customer codes whose prefix is the control account, a dash and the
        /// upper-cased first letter of the name. For "300" and "acme" the pattern is '300-A%'. An
        /// empty name makes First() throw.
        /// </summary>
        public JArray codes(string controlAccount, string customerName)
        {

            dynamic BizObject = connector.Connect();

            string sql = "SELECT CODE FROM AR_CUSTOMER  ";
            sql += "WHERE STATUS='A' AND CODE LIKE '" + EscapeSql(controlAccount) + "-" + EscapeSql(customerName.First().ToString().ToUpperInvariant()) + "%'";

            var dataSet = BizObject.DBManager.NewDataSet(sql);

            dynamic json = prepareJSON(dataSet, "Master");

            connector.FreeBiz(dataSet);

            return json["Master"] as JArray;

        }

        /// <summary>
        /// Same as codes, but it queries AP_SUPPLIER.
        /// </summary>
        public JArray supplierCodes(string controlAccount, string customerName)
        {

            dynamic BizObject = connector.Connect();

            string sql = "SELECT CODE FROM AP_SUPPLIER  ";
            sql += "WHERE STATUS='A' AND CODE LIKE '" + EscapeSql(controlAccount) + "-" + EscapeSql(customerName.First().ToString().ToUpperInvariant()) + "%'";

            var dataSet = BizObject.DBManager.NewDataSet(sql);

            dynamic json = prepareJSON(dataSet, "Master");

            connector.FreeBiz(dataSet);

            return json["Master"] as JArray;

        }

        /// <summary>
        /// Runs the caller's SQL exactly as given and returns its rows as JSON objects.
        /// </summary>
        public JArray RetrieveTable(string sql)
        {

            dynamic BizObject = connector.Connect();

            var dataSet = BizObject.DBManager.NewDataSet(sql);

            dynamic json = prepareJSON(dataSet, "Master");

            connector.FreeBiz(dataSet);

            return json["Master"] as JArray;

        }



        /// <summary>
        /// Builds {AName: [row, ...]}, where each row maps field name to value and DBNull becomes
        /// JSON null. Field objects are cached by index so each row reuses them.
        /// </summary>
        private JObject prepareJSON(dynamic ADataset, string AName)
        {
            JObject payload = new JObject();
            JArray theArray = new JArray();
            payload[AName] = theArray;

            //fields

            Dictionary<int, dynamic> fields = new Dictionary<int, dynamic>();

            for (int n = 0; n <= ADataset.Fields.Count - 1; n++)
            {
                fields.Add(n, ADataset.Fields.Items(n));
            }

            dynamic field;


            JArray fieldNames = new JArray();
            // collect the name of each field
            for (int n = 0; n <= ADataset.Fields.Count - 1; n++)
            {
                field = fields[n];
                string fieldName = field.FieldName;
                fieldNames.Add(fieldName);
            }

            ADataset.RecordCount();
            ADataset.DisableControls();
            // Moves to the first record so the loop reads every row from the start. Next advances
            // until eof.
            ADataset.First();

            while (!ADataset.eof)
            {

                JObject theObject = new JObject();
                theArray.Add(theObject);

                for (int n = 0; n <= ADataset.Fields.Count - 1; n++)
                {
                    field = fields[n];
                    string fieldName = field.FieldName();
                    theObject[fieldName] = field.Value is DBNull ? null : field.Value;
                }

                ADataset.Next();
            }

            return payload;
        }



        /// <summary>
        /// Only AR_CUSTOMER is checked. Any other business object, or a missing or empty CODE,
        /// gives false. Only active (STATUS='A') rows count as existing.
        /// </summary>
        public bool CheckExists(JObject payload, string bizObject)
        {
            if (bizObject == "AR_CUSTOMER")
            {

                if (!string.IsNullOrEmpty(payload[CODE]?.ToString()))
                {
                    dynamic BizObject = connector.Connect();

                    string sql = "SELECT CODE FROM AR_CUSTOMER  ";
                    sql += string.Format("WHERE STATUS='A' AND CODE = '{0}'", EscapeSql(payload[CODE].ToString()));



                    var dataSet = BizObject.DBManager.NewDataSet(sql);

                    var exists = dataSet.RecordCount() > 0 ? true : false;

                    connector.FreeBiz(dataSet);

                    return exists;

                }
                else
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Upserts a payload into the named business object and returns the same payload with
        /// generated keys filled in. With relogin set, the connector is killed before connecting.
        /// </summary>
        public JObject Submit(JObject payload, string bizObject, bool relogin =false)
        {



            if (bizObject=="AR_CUSTOMER")
            {
                logger.Debug($"AR_CUSTOMER {payload[CODE]}");
                if (string.IsNullOrEmpty(payload[CODE]?.ToString()))
                {
                    // Generated codes have the form control account, dash, first letter, and a
                    // four-digit counter. The existing codes are fetched once, and the counter
                    // rises until the code is unused. With 300-A0001 and 300-A0002 taken, "acme"
                    // gets 300-A0003. Past 9999 the counter simply grows to five digits.
                    string controlAccount = "300";
                    int counter = 1;
                    string alphabet = payload["COMPANYNAME"].ToString().First().ToString().ToUpperInvariant();
                    string code = controlAccount + "-" + alphabet + counter.ToString("D4");


                    var codeList = codes(controlAccount, payload["COMPANYNAME"].ToString());

                    while (codeList.Select(x=>x[CODE].ToString()).Contains(code))
                    {
                        counter++;
                        code = controlAccount + "-" + alphabet + counter.ToString("D4");
                    }
                    

                    payload[CODE] = code;

                    // Branch rows get the same code as the customer so they refer to it.
                    var branch = payload["cdsBranch"] as JArray;

                    if (branch != null)
                    {
                        foreach (var item in branch)
                        {
                            item[CODE] = code;
                        }
                    }






                }

            }
            else if (bizObject == "AP_SUPPLIER")
            {
                if (string.IsNullOrEmpty(payload[CODE]?.ToString()))
                {
                    // Same generation for suppliers, under control account 400.
                    string controlAccount = "400";
                    int counter = 1;
                    string alphabet = payload["COMPANYNAME"].ToString().First().ToString().ToUpperInvariant();
                    string code = controlAccount + "-" + alphabet + counter.ToString("D4");


                    var codeList = supplierCodes(controlAccount, payload["COMPANYNAME"].ToString());

                    while (codeList.Select(x => x[CODE].ToString()).Contains(code))
                    {
                        counter++;
                        code = controlAccount + "-" + alphabet + counter.ToString("D4");
                    }


                    payload[CODE] = code;

                    var branch = payload["cdsBranch"] as JArray;

                    if (branch != null)
                    {
                        foreach (var item in branch)
                        {
                            item[CODE] = code;
                        }
                    }






                }
            }

            if (relogin)
            {
                connector.Kill();
            }

            dynamic BizObject = connector.Connect();

            dynamic biz = BizObject.BizObjects.Find(bizObject);

            dynamic ds = biz.DataSets.Find("MainDataSet");

            // Maps the name of each array-valued payload property to the dataset of the same name
            // on the business object. The field loop below relies on this map for child rows.
            var childDataSets = payload.Properties().Where(x => x.Value.Type == JTokenType.Array).Select(x => x.Name).ToList().Select(x =>
            {
                return x;
            }).ToDictionary(x => x, x => biz.DataSets.Find(x));


            // Keeps the payload's own spelling of the DOCKEY and DOCNO properties, so later reads
            // and write-backs use that spelling.
            var DOCKEYString = payload.Properties().FirstOrDefault(x => x.Name.ToUpperInvariant().Equals(DOCKEY))?.Name;

            var DOCNOString = payload.Properties().FirstOrDefault(x => x.Name.ToUpperInvariant().Equals(DOCNO))?.Name;
            var DOCKEYSqlString = DOCKEY;

            var foundByDocNo = false;
            dynamic existingDOCKEY = null;


            // For AR_CUSTOMER, AP_SUPPLIER and PROJECT without a DOCKEY property, CODE becomes the
            // record key. It is then used both as the property to read and as the lookup and
            // parameter name.
            var DOCNOAllowEmpty = bizObject == "AR_CUSTOMER" || bizObject == "AP_SUPPLIER" || bizObject == "PROJECT";
            if (string.IsNullOrEmpty(DOCKEYString) && DOCNOAllowEmpty)
            {
                DOCKEYString = payload.Properties().FirstOrDefault(x => x.Name.ToUpperInvariant().Equals(CODE))?.Name;
                DOCKEYSqlString = CODE;

            }

            // The key counts as missing when the property is absent or empty, or is the integer 0.
            if (string.IsNullOrEmpty(DOCKEYString) || string.IsNullOrEmpty(payload[DOCKEYString]?.ToString()) ||
                (payload[DOCKEYString].Type == JTokenType.Integer && payload.Value<int>(DOCKEYString) == 0))
            {

                if (!string.IsNullOrEmpty(DOCNOString))
                {
                    if (!string.IsNullOrEmpty(payload[DOCNOString]?.ToString()))
                    {
                        // With no key, the record is looked up by DOCNO instead. A DBNull result
                        // means no match, and a new record is created.
                        var lDOCKEY = biz.FindKeyByRef(DOCNO, payload[DOCNOString]?.ToString());

                        if (!Convert.IsDBNull(lDOCKEY))
                        {
                            biz.Params.Find(DOCKEYSqlString).Value = lDOCKEY;
                            biz.Open();
                            biz.Edit();
                            foundByDocNo = true;
                            existingDOCKEY = lDOCKEY;
                        }
                    }
                }

                if (!foundByDocNo)
                {
                    biz.New();

                    // For a new record, DOCKEY is set to -1 in the payload. That value is then
                    // written to the DOCKEY field by the loop below. If there is neither DOCNO nor
                    // a code-style key, the DOCKEY property is added for this purpose.
                    if (DOCKEYString == DOCKEY)
                    {
                        payload[DOCKEYString] = -1;
                    }
                    else if (string.IsNullOrEmpty(DOCNOString) && !DOCNOAllowEmpty)
                    {
                        DOCKEYString = DOCKEY;
                        payload[DOCKEY] = -1;
                    }
                }
            }
            else
            {
                // A key that is given but not found still creates a new record, so a supplied CODE
                // that does not exist yet is inserted under that code.
                var lDOCKEY = biz.FindKeyByRef(DOCKEYSqlString, payload[DOCKEYString]?.ToString());
                if (!Convert.IsDBNull(lDOCKEY))
                {
                    biz.Params.Find(DOCKEYSqlString).Value = lDOCKEY;
                    biz.Open();
                    biz.Edit();
                }
                else
                {
                    biz.New();
                }
            }


            // Scalar properties go to the main dataset by upper-cased name. Array properties
            // replace the child dataset's rows completely. Any failure logs the property and
            // rethrows before Save, so nothing is saved.
            foreach (JProperty prop in payload.Properties())
            {
                try
                {
                    if (prop.Value is JArray newChild)
                    {
                        dynamic childds = childDataSets[prop.Name];
                        // Deletes every existing child row first, so the payload array becomes the
                        // full set of rows.
                        while (childds.RecordCount != 0)
                        {
                            childds.First();
                            childds.Delete();
                        }

                        foreach (JObject childObj in newChild)
                        {
                            // Child rows take the existing record's key when it was found by
                            // DOCNO. Otherwise they take the payload DOCKEY only when it is a
                            // non-zero integer, so a new record's -1 is copied as "-1".
                            if (foundByDocNo && existingDOCKEY != null)
                            {
                                childObj[DOCKEY] = existingDOCKEY.ToString();
                            }
                            else if (!string.IsNullOrEmpty(payload[DOCKEY]?.ToString()))
                            {
                                if (payload[DOCKEY].Type == JTokenType.Integer && payload.Value<int>(DOCKEY) != 0)
                                {
                                    childObj[DOCKEY] = payload[DOCKEY]?.ToString();
                                }
                            }

                            childds.Append();
                            foreach (JProperty childProp in childObj.Properties())
                            {
                                try
                                {
                                    var childPropName = childProp.Name.ToUpperInvariant();
                                    dynamic dfield = childds.FindField(childPropName);

                                    // DESCRIPTION3 is assigned through AsString, while every other
                                    // field is set through value.
                                    if (childPropName != "DESCRIPTION3")
                                    {
                                        dfield.value = childProp.Value;
                                    }
                                    else
                                    {

                                        dfield.AsString = childProp.Value;
                                    }

                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                            }

                            childds.Post();

                        }
                    }
                    else
                    {
                        ds.FindField(prop.Name.ToUpperInvariant()).value = prop.Value;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(prop);
                    logger.Error(ex);
                    throw;
                }


            }

            biz.Save();

            // Only records keyed by DOCKEY read their stored DOCNO and DOCKEY back into the
            // payload. The payload's spelling is used, or the upper-case name if the property was
            // absent. Code-keyed records already carry their CODE.
            if (DOCKEYSqlString != CODE)
            {

                if (string.IsNullOrWhiteSpace(DOCNOString))
                {
                    DOCNOString = DOCNO;
                }
                if (string.IsNullOrWhiteSpace(DOCKEYString))
                {
                    DOCKEYString = DOCKEY;
                }
                payload[DOCNOString] = ds.FindField(DOCNO).value;
                payload[DOCKEYString] = ds.FindField(DOCKEY).value;
            }


            // Closes the business object and releases its COM reference.
            biz.Close();

            FreeBiz(biz);

            return payload;
        }

        /// <summary>
        /// Releases one runtime-callable-wrapper reference to the COM object passed in.
        /// </summary>
        public void FreeBiz(object AbizObj)
        {
            Marshal.ReleaseComObject(AbizObj);
        }

    }
}
