/*
 * Holds options for a query: a row limit, a page number with a page size, a sort expression and a
 * count-only flag. Each constructor sets only its own options and leaves the rest at their
 * defaults: 0, false or null.
 */
namespace CoreLibrary.Connector
{
    public class QueryParameters
    {
        public bool SelectCount { 
            get; 
            protected set; 
        }

        public int Top { 
            get; 
            protected set; 
        }

        public int PageNumber { 
            get; 
            protected set; 
        }

        public int RowsPerPage { 
            get; 
            protected set; 
        }

        public string OrderBy { 
            get; 
            protected set; 
        }

        /// <summary>
        /// With two int arguments, the (pageNumber, rowsPerPage) constructor is chosen, because
        /// this one's second parameter is a string. new QueryParameters(10) sets only Top.
        /// </summary>
        public QueryParameters(int top, string orderBy = "")
        {
            Top = top;
            OrderBy = orderBy;
        }

        public QueryParameters(int pageNumber, int rowsPerPage, string orderBy = "")
        {
            PageNumber = pageNumber;
            RowsPerPage = rowsPerPage;
            OrderBy = orderBy;
        }

        public QueryParameters(int top, int pageNumber, int rowsPerPage, string orderBy = "")
        {
            Top = top;
            PageNumber = pageNumber;
            RowsPerPage = rowsPerPage;
            OrderBy = orderBy;
        }

        public QueryParameters(bool selectCount)
        {
            SelectCount = selectCount;
        }

        public QueryParameters(string orderBy)
        {
            OrderBy = orderBy;
        }
    }
}
