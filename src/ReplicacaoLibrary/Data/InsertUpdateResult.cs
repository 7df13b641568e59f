/*
 * Holds insert and update counts together with the ignored rows, which are kept as JSON text
 * instead of a DataTable. The Get/Set pair converts between that text and a DataTable with
 * JsonDataTableConverter.
 */
using System.Data;
using ReplicacaoLibrary.Core;


namespace ReplicacaoLibrary.Data
{
    public class InsertUpdateResult
    {
        public int RowsInserted { get; set; }

        public int RowsUpdated { get; set; }

        public string JsonTableIgnoredRows { get; set; }

        public DataTable GetIgnoredRowsDataTable()
        {
            // An empty string means there are no ignored rows, which is what
            // SetIgnoredRowsDataTable stores, so the caller gets null and never an empty table.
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
            // Null and zero-row tables are stored the same way, so passing an empty table and
            // reading it back gives null.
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
