/*
 * Describes one database column mapped from a .NET property and how that column behaves in
 * generated SQL. GetColumnSchema builds an instance by reading attributes from a PropertyInfo. It
 * starts from the Schema carried by a ColumnAttribute, or from a fresh instance, and falls back to
 * the property name. It then sets the role flags and output kinds from the other attributes. The
 * Property setter infers DataType through CytatorSqlConnector.GetSqlDbType unless DataType was
 * assigned first, so the order of assignments decides which type wins. GetValue and
 * GetMergeOrderIndex read back through the stored Property, so Property must be set before they
 * are called.
 */
using CoreLibrary.Connector;
using Talberia;
using System;
using System.Data;
using System.Reflection;

namespace CoreLibrary.Connector.Core
{
    public class CytatorSqlColumnSchema
    {
        /// <summary>
        /// Assigning a property infers DataType only while no DataType has been set. For example, a
        /// schema built with ("Id", SqlDbType.BigInt) keeps BigInt whatever type the property later
        /// assigned has.
        /// </summary>
        public PropertyInfo Property
        {
            get { return _property; }
            set
            {
                _property = value;
                if (!_dataTypeDefined)
                    DataType = CytatorSqlConnector.GetSqlDbType(_property.PropertyType);
            }
        }
        private PropertyInfo _property;

        /// <summary>
        /// Setting Name also rewrites ParameterName from it, so any ParameterName assigned earlier
        /// is lost; a custom ParameterName must be set after Name.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                ParameterName = value;
            }
        }
        private string _name = String.Empty;
        public string ParameterName
        {
            get { return _parameterName; }
            set
            {
                if (value == null) value = String.Empty;
                // A leading @ bypasses the space replacement, so "@Order Id" is stored unchanged.
                if (value.StartsWith("@"))
                {
                    _parameterName = value;
                    return;
                }
                _parameterName = "@" + value.Replace(" ", "_");
            }
        }
        private String _parameterName = String.Empty;
        /// <summary>
        /// Any assignment, even of the default value, marks the type as defined and stops the
        /// Property setter from inferring it later.
        /// </summary>
        public SqlDbType DataType
        {
            get { return _dataType; }
            set
            {
                _dataType = value;
                _dataTypeDefined = true;
            }
        }
        private SqlDbType _dataType;
        /// <summary>
        /// Starts false, so a schema whose DataType was never set takes its type from the Property
        /// setter.
        /// </summary>
        private bool _dataTypeDefined = false;
        public int Size { get; set; } = -1;
        public bool IsPrimaryKeyMember { get; set; }
        public bool IsAutoIncrement { get; set; }
        public bool IsRowVersion { get; set; }
        public bool IsGetOnly { get; set; }
        public bool IsIgnoreUpdate { get; set; }
        public bool IsMergeKey { get; set; }
        public bool IsMergeUpdateCondition { get; set; }
        /// <summary>
        /// Ordem deste campo no SELECT
        /// </summary>
        public int Order { get; set; } = -1;
        public OutputQueryType OutputQueryType { get; set; }
        public OutputParameterType OutputParameterType { get; set; }
        public CytatorSqlColumnSchema() { }
        public CytatorSqlColumnSchema(string name)
        {
            Name = name;
        }
        public CytatorSqlColumnSchema(string name, SqlDbType dataType)
        {
            Name = name;
            DataType = dataType;
        }
        public CytatorSqlColumnSchema(string name, SqlDbType dataType, int size)
        {
            Name = name;
            DataType = dataType;
            Size = size;
        }
        public override string ToString()
        {
            return "[CytatorSqlColumnSchema: Name=" + Name + "]";
        }

        /// <summary>
        /// Builds the schema for one property. With a ColumnAttribute, the first attribute's Schema
        /// object is reused and filled in, and its Name falls back to the property name when empty;
        /// otherwise a new schema named after the property is made.
        /// </summary>
        public static CytatorSqlColumnSchema GetColumnSchema(PropertyInfo property)
        {
            CytatorSqlColumnSchema columnSchema = null;
            Type columnAttributeType = typeof(ColumnAttribute);

            if (Attribute.IsDefined(property, columnAttributeType))
            {
                columnSchema = ((ColumnAttribute[])property.GetCustomAttributes(columnAttributeType, true))[0].Schema;
                if (String.IsNullOrEmpty(columnSchema.Name)) columnSchema.Name = property.Name;
            }
            else
            {
                columnSchema = new CytatorSqlColumnSchema();
                columnSchema.Name = property.Name;
            }
            // Property is assigned before the RowVersion check, so a RowVersion property ends with
            // SqlDbType.Timestamp whatever type was inferred here.
            columnSchema.Property = property;

            // An auto-increment column is also marked as an output of Add; a later
            // OutputQueryAttribute replaces that value rather than adding to it.
            if (Attribute.IsDefined(property, typeof(AutoIncrementAttribute)))
            {
                columnSchema.IsAutoIncrement = true;
                columnSchema.OutputQueryType = OutputQueryType.Add;
            }
            if (Attribute.IsDefined(property, typeof(PrimaryKeyAttribute)))
            {
                columnSchema.IsPrimaryKeyMember = true;
            }
            if (Attribute.IsDefined(property, typeof(GetOnlyAttribute)))
            {
                columnSchema.IsGetOnly = true;
            }
            if (Attribute.IsDefined(property, typeof(IgnoreUpdateAttribute)))
            {
                columnSchema.IsIgnoreUpdate = true;
            }
            if (Attribute.IsDefined(property, typeof(MergeKeyAttribute)))
            {
                columnSchema.IsMergeKey = true;
            }
            if (Attribute.IsDefined(property, typeof(MergeUpdateConditionAttribute)))
            {
                columnSchema.IsMergeUpdateCondition = true;
            }
            // Only the first OutputParameterAttribute found is used.
            if (Attribute.IsDefined(property, typeof(OutputParameterAttribute)))
            {
                var attributes = (OutputParameterAttribute[])property.GetCustomAttributes(typeof(OutputParameterAttribute), true);
                columnSchema.OutputParameterType = attributes[0].OutputType;
            }
            if (Attribute.IsDefined(property, typeof(RowVersionAttribute)))
            {
                columnSchema.DataType = SqlDbType.Timestamp;
                columnSchema.IsRowVersion = true;
            }
            if (Attribute.IsDefined(property, typeof(OutputQueryAttribute)))
            {
                var attributes = (OutputQueryAttribute[])property.GetCustomAttributes(typeof(OutputQueryAttribute), true);
                columnSchema.OutputQueryType = attributes[0].OutputType;
            }
            return columnSchema;
        }

        /// <summary>
        /// Returns -1 for columns that are not merge keys; otherwise it returns the OrderIndex of
        /// the first MergeKeyAttribute on Property.
        /// </summary>
        public Int32 GetMergeOrderIndex()
        {
            if (!IsMergeKey) return -1;
            var attributes = (MergeKeyAttribute[])Property.GetCustomAttributes(typeof(MergeKeyAttribute), true);
            return attributes[0].OrderIndex;
        }
        /// <summary>
        /// Reads the property value from obj. Enum values are passed through EnumKeyValue.GetKey,
        /// so the caller receives that key instead of the enum.
        /// </summary>
        public Object GetValue(Object obj)
        {
            var value = Property.GetValue(obj, null);

            if (typeof(Enum).IsAssignableFrom(Property.PropertyType))
                value = EnumKeyValue.GetKey((Enum)value);
            return value;
        }
    }
}
