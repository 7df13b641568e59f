/*
 * Builds and caches the stored-procedure parameter lists for an entity type. GetProcedureSchema
 * looks up the type's CytatorSqlSchema and returns its Procedures if already set. Otherwise, under
 * a lock on that schema, it creates a CytatorSqlProceduresSchema and copies procedure names from
 * the ProceduresAttribute. It then routes every column through the four parameter builders before
 * storing the result on the schema. Each CytatorSqlProcedureSchema holds one procedure name with
 * its input and output columns, in the order the columns appear in sqlSchema.Columns.
 */
using System.Collections.Generic;
using System.Reflection;
using CoreLibrary.Connector;
using Talberia;
using System;

namespace CoreLibrary.Connector.Core
{
	public class CytatorSqlProcedureSchema
	{
		public string ProcedureName { get; set; } 
        /// <summary>
        /// In and Out expose no setter, but the lists themselves are mutable and the builder
        /// methods add to them.
        /// </summary>
        private List<CytatorSqlColumnSchema> _in = new List<CytatorSqlColumnSchema>();
		public List<CytatorSqlColumnSchema> In
		{
			get { return _in; }
		}
        private List<CytatorSqlColumnSchema> _out = new List<CytatorSqlColumnSchema>();
		public List<CytatorSqlColumnSchema> Out
		{
			get { return _out; }
		}

        public static CytatorSqlProceduresSchema GetProcedureSchema<T>()
		{
			return GetProcedureSchema(typeof(T));
		}

		public static CytatorSqlProceduresSchema GetProcedureSchema(object obj)
		{
			return GetProcedureSchema(obj.GetType());
		}

		public static CytatorSqlProceduresSchema GetProcedureSchema(Type currentType)
		{
			var sqlSchema = CytatorSqlSchema.GetSchema(currentType);
			// A set already stored on the schema is returned without locking; otherwise the lists
			// are built inside the lock and stored only after every column has been processed.
			if (sqlSchema.Procedures != null) return sqlSchema.Procedures;
			lock (sqlSchema)
			{
				CytatorSqlProceduresSchema proceduresSchema = new CytatorSqlProceduresSchema(sqlSchema);

				GetProceduresNames(currentType, proceduresSchema);

				foreach (CytatorSqlColumnSchema columnSchema in sqlSchema.Columns.Values)
				{
					CreateAddParameters(proceduresSchema, columnSchema);
					CreateGetParameters(proceduresSchema, columnSchema);
					CreateUpdateParameters(proceduresSchema, columnSchema);
					CreateDeleteParameters(proceduresSchema, columnSchema);
				}
				sqlSchema.Procedures = proceduresSchema;
			}
			return sqlSchema.Procedures;
		}

		/// <summary>
		/// Without a ProceduresAttribute on the type, the four procedure names are left unassigned;
		/// otherwise the first attribute's Get, Add, Update and Delete names are copied.
		/// </summary>
		public static void GetProceduresNames(Type currentType, CytatorSqlProceduresSchema procedures)
		{
			var attributeType = typeof(ProceduresAttribute);
			if (!Attribute.IsDefined(currentType, attributeType)) return;

			ProceduresAttribute[] proceduresAttributes = (ProceduresAttribute[])currentType.GetCustomAttributes(attributeType, true);

			procedures.Get.ProcedureName = proceduresAttributes[0].Get;
			procedures.Add.ProcedureName = proceduresAttributes[0].Add;
			procedures.Update.ProcedureName = proceduresAttributes[0].Update;
			procedures.Delete.ProcedureName = proceduresAttributes[0].Delete;
		}

        /// <summary>
        /// Get-only columns take no part in Add. A column flagged for Add output goes to Out, and
        /// every non-auto-increment column goes to In, so a non-auto-increment output column
        /// appears in both lists.
        /// </summary>
        public static void CreateAddParameters(CytatorSqlProceduresSchema parameters, CytatorSqlColumnSchema columnSchema)
        {
            if (columnSchema.IsGetOnly) return;

            if (columnSchema.OutputParameterType.HasFlag(OutputParameterType.Add))
                parameters.Add.Out.Add(columnSchema);

            if (!columnSchema.IsAutoIncrement)
                parameters.Add.In.Add(columnSchema);
        }

        /// <summary>
        /// Get takes primary-key members as inputs and any column flagged for Get output as
        /// outputs; get-only columns are not excluded here.
        /// </summary>
        public static void CreateGetParameters(CytatorSqlProceduresSchema parameters, CytatorSqlColumnSchema columnSchema)
        {
            if (columnSchema.IsPrimaryKeyMember)
                parameters.Get.In.Add(columnSchema);

            if (columnSchema.OutputParameterType.HasFlag(OutputParameterType.Get))
                parameters.Get.Out.Add(columnSchema);
        }

        /// <summary>
        /// Update skips get-only columns, sends Update-flagged outputs to Out and sends every
        /// column not marked IgnoreUpdate to In, primary keys included.
        /// </summary>
        public static void CreateUpdateParameters(CytatorSqlProceduresSchema parameters, CytatorSqlColumnSchema columnSchema)
        {
            if (columnSchema.IsGetOnly) return;

            if (columnSchema.OutputParameterType.HasFlag(OutputParameterType.Update))
                parameters.Update.Out.Add(columnSchema);

            if (!columnSchema.IsIgnoreUpdate)
                parameters.Update.In.Add(columnSchema);
        }

        /// <summary>
        /// Delete follows the same rule as Get: primary-key members become inputs and
        /// Delete-flagged columns become outputs.
        /// </summary>
        public static void CreateDeleteParameters(CytatorSqlProceduresSchema parameters, CytatorSqlColumnSchema columnSchema)
        {
            if (columnSchema.IsPrimaryKeyMember)
                parameters.Delete.In.Add(columnSchema);
            if (columnSchema.OutputParameterType.HasFlag(OutputParameterType.Delete))
                parameters.Delete.Out.Add(columnSchema);
        }

    }
}
