/*
 * Serializes DataTable with Json.NET. WriteJson writes the table name, each column's name and type
 * name, and each row as an array with DBNull written as null. ReadJson rebuilds the columns from
 * those type names and then converts each row value into its column's type by position. For this
 * reason Columns must come before Rows in the input, as WriteJson writes them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace ReplicacaoLibrary.Core
{
    /// <summary>
    /// Writes a DataTable as one JSON object holding its name, its columns with their types and its
    /// rows as arrays of values, and reads it back with the same types.
    /// </summary>
    public class JsonDataTableConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            DataTable table = (DataTable)value;

            writer.WriteStartObject();
            writer.WritePropertyName("TableName");
            writer.WriteValue(table.TableName);

            writer.WritePropertyName("Columns");
            writer.WriteStartArray();
            foreach (DataColumn column in table.Columns)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Name");
                writer.WriteValue(column.ColumnName);
                writer.WritePropertyName("Type");
                // Without an assembly name, Type.GetType in ReadJson finds a type only in the
                // calling assembly or the core library, which holds the usual column types such as
                // String, Int32, Decimal and DateTime.
                writer.WriteValue(column.DataType.FullName);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WritePropertyName("Rows");
            writer.WriteStartArray();
            foreach (DataRow row in table.Rows)
            {
                writer.WriteStartArray();
                foreach (object item in row.ItemArray)
                    serializer.Serialize(writer, item == DBNull.Value ? null : item);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();

            writer.WriteEndObject();
        }

        /// <summary>
        /// Reads the object at the reader's position and leaves the reader on its end. Each value is
        /// read once its column's type is known: strings are not parsed as dates, and a decimal
        /// column's numbers are read as decimals, not as doubles.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            DataTable table = new DataTable();
            // The reader's settings are saved here and restored in finally, so the caller's reader
            // is left as it was even when reading throws.
            DateParseHandling dateParseHandling = reader.DateParseHandling;
            FloatParseHandling floatParseHandling = reader.FloatParseHandling;
            reader.DateParseHandling = DateParseHandling.None;
            try
            {
                while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
                {
                    string property = (string)reader.Value;
                    // This moves from the property name onto its value, which each branch then
                    // consumes.
                    reader.Read();
                    if (property == "TableName")
                    {
                        table.TableName = (string)reader.Value;
                    }
                    else if (property == "Columns")
                    {
                        // JArray.Load reads the whole Columns array and leaves the reader on its
                        // end. Passing true makes an unknown type name throw instead of yielding
                        // no type.
                        foreach (JToken column in JArray.Load(reader))
                            table.Columns.Add((string)column["Name"], Type.GetType((string)column["Type"], true));
                    }
                    else if (property == "Rows")
                    {
                        // Each Read moves onto a row's StartArray, and the loop stops on the
                        // EndArray that closes Rows.
                        while (reader.Read() && reader.TokenType == JsonToken.StartArray)
                        {
                            DataRow row = table.NewRow();
                            for (int i = 0; i < table.Columns.Count; i++)
                            {
                                // This is set before the Read that tokenizes the number, so 12.50
                                // in a decimal column becomes a decimal without passing through
                                // double; other columns go back to Double.
                                reader.FloatParseHandling = table.Columns[i].DataType == typeof(decimal) ? FloatParseHandling.Decimal : FloatParseHandling.Double;
                                reader.Read();
                                JToken item = JToken.ReadFrom(reader);
                                // Each row must have one value per column, in column order.
                                row[i] = item.Type == JTokenType.Null ? DBNull.Value : item.ToObject(table.Columns[i].DataType, serializer);
                            }
                            // This steps onto the row's closing bracket, so the next loop Read
                            // reaches the next row or the end of Rows.
                            reader.Read();
                            table.Rows.Add(row);
                        }
                    }
                }
            }
            finally
            {
                reader.DateParseHandling = dateParseHandling;
                reader.FloatParseHandling = floatParseHandling;
            }

            return table;
        }

        public override bool CanConvert(Type valueType)
        {
            return valueType == typeof(DataTable);
        }
    }
}
