/*
 * Holds inserted, updated and deleted counts, with the ignored rows kept directly as a DataTable
 * rather than as JSON text.
 */
using System.Data;

namespace ReplicacaoLibrary.Data
{
    public class ReplicationResult
    {
        public int RowsInserted { get; set; }

        public int RowsUpdated { get; set; }

        public int RowsDeleted { get; set; }

        public DataTable IgnoredRowsDataTable { get; set; }
    }
}
