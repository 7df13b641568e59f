/*
 * Writes a DataSet as one JSON object in which each property name is a table name and each value
 * is that table as written by JsonDataTableConverter, and reads that shape back by handing each
 * table's tokens to the same converter. Only the exact DataSet type is claimed by CanConvert.
 */
using Newtonsoft.Json;
using System;
using System.Data;

namespace ReplicacaoLibrary.Core
{
    public class JsonDataSetConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            DataSet ds = (DataSet)value;

            JsonDataTableConverter converter = new JsonDataTableConverter();

            writer.WriteStartObject();

            foreach (DataTable table in ds.Tables)
            {
                writer.WritePropertyName(table.TableName);
                // The table value must come right after its name property, because ReadJson
                // expects a name token followed by a table token.
                converter.WriteJson(writer, table, serializer);
            }

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            DataSet ds = new DataSet();

            JsonDataTableConverter converter = new JsonDataTableConverter();

            // ReadJson starts on the StartObject token, so this Read moves onto the first table
            // name; for an empty object {} it lands on EndObject, the loop never runs and an empty
            // DataSet is returned.
            reader.Read();

            // Each table follows the property that names it. After each table, one Read moves to
            // the next property or to the end of the DataSet.
            while (reader.TokenType == JsonToken.PropertyName && reader.Read())
            {
                // The property name is not assigned to the table here, so the table's name is
                // whatever the table converter produces.
                DataTable dt = (DataTable)converter.ReadJson(reader, typeof(DataTable), null, serializer);

                ds.Tables.Add(dt);

                reader.Read();
            }

            return ds;
        }

        /// <summary>
        /// An exact type comparison, so classes derived from DataSet are not handled by this
        /// converter.
        /// </summary>
        public override bool CanConvert(Type valueType)
        {
            return valueType == typeof(DataSet);
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
