/*
 * Three counters, Insert, Update and Delete, each starting at 0, reported for a merge.
 */
using System;

namespace CoreLibrary.Connector
{
    public class MergeResult
    {
        public Int32 Insert { get; set; }
        public Int32 Update { get; set; }
        public Int32 Delete { get; set; }
    }
}
