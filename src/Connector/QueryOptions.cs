/*
 * Query settings for paging and ordering; Top is another name for RowsPerPage, so setting Top = 10
 * also makes RowsPerPage 10.
 */
using System;

namespace CoreLibrary.Connector
{
    public class QueryOptions
    {
        public String ViewName { get; set; }
        public Int32 Top
        {
            get
            {
                return RowsPerPage;
            }
            set
            {
                RowsPerPage = value;
            }
        }
        public Int32 PageNumber { get; set; }
        public Int32 RowsPerPage { get; set; }
        public String OrderBy { get; set; }
    }
}
