/*
 * Holds a single affected-row count together with the ignored rows, which are stored as JSON text.
 * The Get/Set pair converts between that text and a DataTable through JsonDataTableConverter.
 */
using System.Data;
using ReplicacaoLibrary.Core;

namespace ReplicacaoLibrary.Data
{
    public class RowsAffectedResult
    {
        public int RowsAffected { get; set; }

        public string JsonTableIgnoredRows { get; set; }

        public DataTable GetIgnoredRowsDataTable()
        {
            // An empty string is what the setter stores for no ignored rows, so this returns null
            // rather than an empty table.
            if (string.IsNullOrEmpty(JsonTableIgnoredRows))
            {
                return null;
            }

            Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings();
            settings.Converters.Add(new JsonDataTableConverter());

            return Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(this.JsonTableIgnoredRows, settings);
        }

        public void SetIgnoredRowsDataTable(DataTable ignoredRowsDataTable)
        {
            // A null table and a table with zero rows both give an empty string, which loses the
            // empty table's column layout.
            if (ignoredRowsDataTable == null || ignoredRowsDataTable.Rows.Count == 0)
            {
                JsonTableIgnoredRows = string.Empty;
                return;
            }

            Newtonsoft.Json.JsonSerializerSettings settings = new Newtonsoft.Json.JsonSerializerSettings();
            settings.Converters.Add(new JsonDataTableConverter());

            this.JsonTableIgnoredRows = Newtonsoft.Json.JsonConvert.SerializeObject(ignoredRowsDataTable, settings);
        }
    }
}
