/*
 * Reads active customers and their branches from an accounting database through a dynamic
 * connector, and creates or updates a customer from a JSON payload. Codes turns active customer
 * codes into a JSON array via prepareJSON, while Query copies customer and branch rows into an
 * ADO.NET DataSet via prepareData and links the two tables on Code. Submit fills in a missing code
 * with the help of Codes, then writes the company name and replaces branches through the customer
 * business object. Codes, Query and Submit each call connector.Connect before reading or writing
 * and pass their datasets or business object to connector.FreeBiz afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.SQLAccounting {
  public class CustomerService {
    private Connector connector;

    public CustomerService(Connector connector) { 
      this.connector = connector;
    }

    public JArray Codes() {
      dynamic vDBSetting = connector.Connect(false);
      string VQuery = "SELECT CODE FROM AR_CUSTOMER  ";
      VQuery += "WHERE STATUS='A' ";
      dynamic VDataset = vDBSetting.DBManager.NewDataSet(VQuery);
      dynamic VOuter = prepareJSON(VDataset, "Master");
      connector.FreeBiz(VDataset);
      // prepareJSON wraps the rows in an object keyed by the given name, so the array is read back
      // under that same key.
      return VOuter["Master"] as JArray;
    }

    public object Query() {
      DataSet VDataSet = new DataSet();
      dynamic vDBSetting = connector.Connect(false);

      string VQuery = "SELECT * FROM AR_CUSTOMER  ";
      VQuery += "WHERE STATUS='A' ";
      dynamic VDataset = vDBSetting.DBManager.NewDataSet(VQuery);

      string VDetailQuery = "SELECT * FROM AR_CUSTOMERBRANCH ";
      VDetailQuery += "WHERE CODE IN (SELECT CODE FROM AR_CUSTOMER ";
      VDetailQuery += "               WHERE STATUS='A') ";
      dynamic VDetailDataset = vDBSetting.DBManager.NewDataSet(VDetailQuery);

      this.prepareData(VDataSet, VDataset, "Master");
      this.prepareData(VDataSet, VDetailDataset, "Detail");

      // Both tables need a column named Code. Adding the relation also creates key constraints by
      // default, so a duplicate customer code or a branch code with no active customer row makes
      // the Add throw.
      var masterCodeColumn = VDataSet.Tables["Master"].Columns["Code"];
      var detailCodeColumn = VDataSet.Tables["Detail"].Columns["Code"];
      var dataRelation = new DataRelation("relation", masterCodeColumn, detailCodeColumn);
      VDataSet.Relations.Add(dataRelation);

      connector.FreeBiz(VDataset);
      connector.FreeBiz(VDetailDataset);

      return VDataSet;
    }

    // convert a dataset to JSON
    JObject prepareJSON(dynamic ADataset, string AName) {
      JObject Outer = new JObject();
      JArray json = new JArray();
      Outer[AName] = json;

      int i;
      Dictionary<int, dynamic> VFields = new Dictionary<int, dynamic>();
      dynamic VField;
      JObject Row;

      // Fields are cached by position so the row loop reuses the same field objects for every
      // record.
      for (i = 0; i < ADataset.Fields.Count; i++) VFields.Add(i, ADataset.Fields.Items(i));

      int VRecordCount = ADataset.RecordCount();

      ADataset.DisableControls();
      ADataset.First();

      // Walks from the first record until eof; an empty dataset yields an empty array.
      while (ADataset.eof == false) {
        Row = new JObject();
        json.Add(Row);
        for (i = 0; i < VFields.Count; i++) {
          VField = VFields[i];
          // Keys come from field names; a repeated name overwrites the earlier value in the same
          // row.
          Row[(string)VField.FieldName()] = VField.Value;
        }
        ADataset.Next();
      }
      return Outer;
    }

    public void prepareData(DataSet dataSet, dynamic ADataset, string AName) {
      dataSet.Tables.Add(AName);
      DataColumn column;

      int i;
      Dictionary<int, dynamic> VFields = new Dictionary<int, dynamic>();
      dynamic VField;
      DataRow Row;
      string VFieldName;
      for (i = 0; i < ADataset.Fields.Count; i++) VFields.Add(i, ADataset.Fields.Items(i));
      for (i = 0; i < VFields.Count; i++) {
        VField = VFields[i];
        VFieldName = VField.FieldName.ToString();
        // Columns are created with only a name, so they default to string, and values set below
        // are converted to text.
        column = new DataColumn(VFieldName);
        dataSet.Tables[AName].Columns.Add(column);
      }
      int VRecordCount = ADataset.RecordCount();

      int RecNo = 0;

      ADataset.DisableControls();
      ADataset.First();

      while (ADataset.eof == false) {
        RecNo++;
        Row = dataSet.Tables[AName].Rows.Add();
        for (i = 0; i < VFields.Count; i++) {
          VField = VFields[i];

          // Values are set by position, which matches the order the columns were added above.
          Row[i] = VField.Value;
        };
        ADataset.Next();
      }

    }

    public JObject Submit(JObject payload) {

      string generatedCode;
      dynamic vDBSetting, VBizObject, VMasterSource, VDetailDataset;

      // With no code given, a code is built from the first letter of CompanyName and a four-digit
      // counter. For "acme" with 300-A0001 already active, counter 1 gives 300-A0001, which is
      // taken, and counter 2 gives 300-A0002.
      if (String.IsNullOrEmpty(payload["CODE"]?.ToString())) {
        var data = Codes();
        int counter = 0;
        do {
          counter++;
          generatedCode = "300-" + payload["CompanyName"].ToString().First().ToString().ToUpperInvariant() + counter.ToString("D4");
        } while (data.Any(x => x["CODE"].ToString() == generatedCode));

        payload["CODE"] = generatedCode;
      }
      // initialize the service
      vDBSetting = connector.Connect(false);
      VBizObject = vDBSetting.BizObjects.Find("AR_Customer");
      VMasterSource = VBizObject.DataSets.Find("MainDataSet");
      VDetailDataset = VBizObject.DataSets.Find("cdsBranch");
      var inSQL = VBizObject.FindKeyByRef("CODE", payload["CODE"]?.ToString());
      // A DB null key means no customer has this code, so a new record is started. Otherwise the
      // key loads the existing one for editing.
      if (Convert.IsDBNull(inSQL)) {
        VBizObject.New();
        VMasterSource.FindField("CODE").value = payload["CODE"]?.ToString();
      }
      else {
        VBizObject.Params.Find("Code").Value = inSQL;
        VBizObject.Open();
        VBizObject.Edit();
      }
      VMasterSource.FindField("CompanyName").value = payload["CompanyName"]?.ToString();

      var branches = payload["Branches"] as JArray;
      // Branches are replaced only when the payload carries an array; if it is absent, the stored
      // branches stay as they are. Each branch property name must match a field in the branch
      // dataset.
      if (branches != null) {
        while (VDetailDataset.RecordCount != 0) {
          VDetailDataset.First();
          VDetailDataset.Delete();
        }

        foreach (JObject branch in branches) {
          VDetailDataset.Append();
          foreach (var branchProperty in branch.Properties()) {
            VDetailDataset.FindField(branchProperty.Name).AsString = branchProperty.Value?.ToString();
          }
          VDetailDataset.Post();
        }
      }
      VBizObject.Save();
      VBizObject.Close();

      // finalize the service
      connector.FreeBiz(VBizObject);

      // The returned payload includes any generated CODE.
      return payload;
    }
  }
}
