/*
 * Holds the cache slots for SQL text generated for one entity schema. Each slot stays null until
 * the matching CytatorSqlQuerySchema builder fills it, and that builder returns the stored value
 * on later calls.
 */
using Talberia;

namespace CoreLibrary.Connector.Core
{
	public class CytatorSqlQueriesSchema
	{
		private CytatorSqlSchema _schema;
		public CytatorSqlSchema Schema
		{
			get { return _schema; }
		}
		public CytatorSqlQuerySchema Select { get; set; }
		public CytatorSqlQuerySchema SelectPk { get; set; }
		public CytatorSqlQuerySchema SelectPage { get; set; }
		public CytatorSqlQuerySchema SelectCount { get; set; }
		public CytatorSqlQuerySchema Get { get; set; }
		public CytatorSqlQuerySchema Add { get; set; }
		public CytatorSqlQuerySchema Update { get; set; }
		public CytatorSqlQuerySchema Delete { get; set; }

		public CytatorSqlQueriesSchema(CytatorSqlSchema sqlSchema)
		{
			_schema = sqlSchema;
		}

	}
}
