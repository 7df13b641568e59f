/*
 * Carries a statement's affected-row count and any output values keyed by name.
 */
using System.Collections.Generic;

namespace CoreLibrary.Connector.Core
{
    public class ExecuteResult
    {
        public int RowsAffected { get; protected set; }

        public Dictionary<string,object> OutputData { get; protected set; }

        public ExecuteResult(int rowsAffected, Dictionary<string, object> outputData)
        {
            RowsAffected = rowsAffected;
            OutputData = outputData;
        }

    }
}
