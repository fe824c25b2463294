/*
 * Reads an XML schema document into a tree of field models: ParseXML finds the FIELD entries under
 * METADATA/FIELDS and processField converts each one, recursing into any nested FIELDS block.
 * ParseFieldType maps the fieldtype attribute text to a field type.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace VelriRix.Business.SQLAccounting
{
    public class SchemaParser
    {
        public List<SQLSchemaModel> ParseXML(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            var schemaModels = new List<SQLSchemaModel>();
            XElement metadataElement = doc.Root.Element("METADATA");
            // Without a METADATA element under the root, the result is an empty list.
            if (metadataElement != null)
            {
                foreach (var field in metadataElement.Element("FIELDS").Elements("FIELD"))
                {
                    var schemaModel = processField(field);
                    schemaModels.Add(schemaModel);

                }

            }

            return schemaModels;

        }

        private SQLSchemaModel processField(XElement field)
        {

            // Required is true only for the exact text true. A missing WIDTH or DECIMALS counts as
            // 0, while non-numeric text makes Convert.ToInt32 throw.
            var schemaModel = new SQLSchemaModel()
            {
                AttributeName = field.Attribute("attrname")?.Value,
                FieldType = ParseFieldType(field.Attribute("fieldtype")?.Value),
                Required = field.Attribute("required")?.Value == "true",
                SubType = field.Attribute("SUBTYPE")?.Value,
                Width = Convert.ToInt32(field.Attribute("WIDTH")?.Value ?? "0"),
                Decimals = Convert.ToInt32(field.Attribute("DECIMALS")?.Value ?? "0")
            };

            // A nested FIELDS element marks the field as List whatever its fieldtype said.
            if ( field.Element("FIELDS") != null)
            {
                schemaModel.FieldType = FieldType.List;
                foreach (var subField in field.Element("FIELDS").Elements("FIELD"))
                {
                    schemaModel.Fields.Add(processField(subField));
                }



            }


            return schemaModel;
        }

        private FieldType ParseFieldType(string fieldType)
        {
            FieldType type = FieldType.Text;

            // Any value starting with i, such as i8, is treated as Integer; unknown values such as
            // string fall back to Text.
            if (fieldType.StartsWith("i"))
            {
                return FieldType.Integer;
            }
            switch (fieldType)
            {
                case "i4":
                    return FieldType.Integer;
                case "date":
                    return FieldType.Date;
                case "bin.hex":
                    return FieldType.Binary;
                case "fixedFMT":
                    return FieldType.Currency;
                default: return type;
            }
        }
    }
}
