/*
 * Holds SqlParameter objects keyed by parameter name, apart from any SqlCommand, and copies clones
 * of them into a real command when one is built. Enumeration and the integer indexer follow the
 * dictionary's enumeration order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CoreLibrary
{
    public class CytatorSqlParameterCollection : IEnumerable<SqlParameter>
    {
        Dictionary<string, SqlParameter> _list = new Dictionary<string, SqlParameter>();

        public IEnumerator<SqlParameter> GetEnumerator()
        {
            return _list.Values.GetEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.Values.GetEnumerator();
        }

        public SqlParameter Add(SqlParameter parameter)
        {
            _list.Add(parameter.ParameterName, parameter);
            return parameter;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            SqlParameter p = new SqlParameter(parameterName, sqlDbType);
            _list.Add(parameterName, p);
            return p;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            SqlParameter p = new SqlParameter(parameterName, sqlDbType, size);
            _list.Add(parameterName, p);
            return p;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size, string sourceColumn)
        {
            SqlParameter p = new SqlParameter(parameterName, sqlDbType, size, sourceColumn);
            _list.Add(parameterName, p);
            return p;
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            SqlParameter p;
            if (value != null)
            {
                var type = value.GetType();

                // Unsigned values are converted to the signed type of the same width; Convert
                // throws OverflowException past the signed range, as for a UInt16 of 40000.
                if (type == typeof(UInt16))
                    value = Convert.ToInt16(value);
                else if (type == typeof(UInt32))
                    value = Convert.ToInt32(value);
                else if (type == typeof(UInt64))
                    value = Convert.ToInt64(value);
            }

            // A null value is passed on unchanged, with no conversion to DBNull.
            p = new SqlParameter(parameterName, value);
            _list.Add(parameterName, p);
            return p;
        }

        public SqlParameter this[int index]
        {
            // ElementAt walks the dictionary from the start, so each lookup costs time
            // proportional to the index.
            get { return _list.ElementAt(index).Value; }
        }

        public SqlParameter this[string parameter]
        {
            get { return _list[parameter]; }
        }

        public bool Contains(string parameter)
        {
            return _list.ContainsKey(parameter);
        }

        public int Count => _list.Count;

        /// <summary>
        /// Copia todos os parâmetros para a SqlCommand passado
        /// </summary>
        /// <param name="sqlCommand"></param>
        internal void CopyToSqlCommand(SqlCommand sqlCommand)
        {
            foreach (SqlParameter param in this)
            {
                // Each parameter is cloned because a SqlParameter can belong to only one
                // SqlParameterCollection; cloning lets the same collection be copied into several
                // commands.
                sqlCommand.Parameters.Add((param as ICloneable).Clone() as SqlParameter);
            }
        }
    }
}
