/*
 * Turns a parsed list of schema fields into two JSON shapes: Generate builds one sample record
 * with a placeholder value per field, and GenerateFields builds a field-description array giving
 * each field's name, display name and type. Both walk nested List fields recursively. Generate
 * renames each field model in place by appending an asterisk to required ones. Calling
 * GenerateFields afterwards on the same list therefore shows the starred names, and a second
 * Generate appends another asterisk.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelriRix.Business.SQLAccounting
{
    public class DummyDataGenerator
    {
        public JObject Generate(List<SQLSchemaModel> fields)
        {
            var payload = new JObject();

            foreach (var field in fields)
            {
                fillData(payload, field);
            }

            return payload;
        }

        public JArray GenerateFields(List<SQLSchemaModel> fields)
        {
            var payload = new JArray();

            foreach (var field in fields)
            {
                payload.Add(generateField(field));
            }

            return payload;
        }

        private JObject generateField(SQLSchemaModel field)
        {
            // Types without a case below, such as List and Binary, keep this default.
            string fieldType = "formula";
            


            switch (field.FieldType)
            {
                case FieldType.Text:
                    fieldType = "text";
                    break;
                case FieldType.Date:
                    fieldType = "date";
                    break;
                case FieldType.Integer:
                case FieldType.Currency:
                    fieldType = "number";
                    break;
            }

            var data = new JObject()
            {
                { "fieldName", field.AttributeName },
                { "displayName", field.AttributeName },
                { "type", fieldType },
            };


            // Nested fields are described recursively under a fields key; e.g. a List with two
            // Text children yields two child objects of type text.
            if (field.Fields.Any())
            {


             
                data["fields"] = JArray.FromObject(field.Fields.Select(x =>
                {
                    return generateField(x);
                }));
            }

            return data;


        }

        private void fillData(JObject payload, SQLSchemaModel field)
        {
            // This changes the model itself, and the starred name becomes the JSON key, e.g. a
            // required Amount becomes key Amount*.
            field.AttributeName = field.AttributeName + (field.Required ? "*" : string.Empty);


            switch (field.FieldType)
            {
                case FieldType.Text:
                    payload[field.AttributeName] = field.AttributeName;
                    break;
                case FieldType.Currency:
                    payload[field.AttributeName] = 1.0;
                    break;
                case FieldType.Date:
                    payload[field.AttributeName] = DateTime.Today;
                    break;
                case FieldType.Integer:
                    payload[field.AttributeName] = 1;
                    break;
                // Gives one sample row: sub-fields fill a single object that is wrapped in an
                // array. Binary fields match no case and are left out of the payload.
                case FieldType.List:
                    JObject subPayload = new JObject();
                    foreach (var subField in field.Fields)
                    {
                        fillData(subPayload, subField);
                    }
                    payload[field.AttributeName] = new JArray()
                    {
                        subPayload
                    };
                    break;
                    
            }


        }

    }
}
