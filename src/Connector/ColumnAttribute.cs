/*
 * Column metadata attribute for properties. Name, Size and DataType keep no state of their own:
 * they read and write the schema object created with the attribute, which Schema exposes. So named
 * arguments such as Size = 50 end up in that schema.
 */
using System;
using System.Data;
using CoreLibrary.Connector.Core;

namespace CoreLibrary.Connector
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ColumnAttribute : Attribute
    {
        /// <summary>
        /// Created at construction, so the forwarding properties never see null.
        /// </summary>
        private CytatorSqlColumnSchema _schema = new CytatorSqlColumnSchema();

        public CytatorSqlColumnSchema Schema
        {
            get
            {
                return _schema;
            }
        }

        public String Name
        {
            get
            {
                return _schema.Name;
            }
            set
            {
                _schema.Name = value;
            }
        }

        public Int32 Size
        {
            get
            {
                return _schema.Size;
            }
            set
            {
                _schema.Size = value;
            }
        }

        public SqlDbType DataType
        {
            get
            {
                return _schema.DataType;
            }
            set
            {
                _schema.DataType = value;
            }
        }
    }
}
