/*
 * Groups the four stored-procedure definitions (Add, Get, Update, Delete) built for one entity
 * schema. Each is created empty along with the instance and filled by the
 * CytatorSqlProcedureSchema builders.
 */
using Talberia;

namespace CoreLibrary.Connector.Core
{
	public class CytatorSqlProceduresSchema
	{
		private CytatorSqlSchema _schema;
		public CytatorSqlSchema Schema
		{
			get { return _schema; }
		}
		private CytatorSqlProcedureSchema _add = new CytatorSqlProcedureSchema();
		public CytatorSqlProcedureSchema Add
		{
			get { return _add; }
		}
		private CytatorSqlProcedureSchema _get = new CytatorSqlProcedureSchema();
		public CytatorSqlProcedureSchema Get
		{
			get { return _get; }
		}
		private CytatorSqlProcedureSchema _update = new CytatorSqlProcedureSchema();
		public CytatorSqlProcedureSchema Update
		{
			get { return _update; }
		}
		private CytatorSqlProcedureSchema _delete = new CytatorSqlProcedureSchema();
		public CytatorSqlProcedureSchema Delete
		{
			get { return _delete; }
		}

		/// <summary>
		/// Keeps a reference back to the owning schema.
		/// </summary>
		public CytatorSqlProceduresSchema(CytatorSqlSchema sqlSchema)
		{
			_schema = sqlSchema;
		}
	}
}
