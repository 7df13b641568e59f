/*
 * Pairs one tracked property with its original and current value, and gives text forms of both and
 * ordering by display name for history output. The two values can be changed only inside this
 * assembly.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using CoreLibrary.Connector;
using Talberia.Utils;


namespace CoreLibrary.BusinessHistory
{
    [Serializable]
    public class HistoryLogPropertyValueInfo : IComparable<HistoryLogPropertyValueInfo>
    {
        HistoryLogPropertyInfo _property;
        object _originalValue;
        object _value;

        public HistoryLogPropertyInfo Property
        {
            get { return _property; }
        }

        public PropertyInfo PropertyInfo
        {
            get { return _property.PropertyInfo; }
        }
        public string DisplayName
        {
            get { return _property.DisplayName; }
        }

        public string PropertyName
        {
            get { return _property.PropertyName; }
        }

        public object OriginalValue
        {
            get { return _originalValue; }
            internal set { _originalValue = value; }
        }

        public string OriginalValueString
        {
            get { return GetValueString(_originalValue); }
        }
        
        public object Value
        {
            get { return _value; }
            internal set { _value = value; }
        }

        public string ValueString
        {
            get { return GetValueString(_value); }
        }

        public bool IsValueChanged
        {
            // A value counts as changed when exactly one side is null, or when the current value's
            // Equals rejects the original. For example, boxed 5 against boxed 5 is unchanged, and
            // two nulls are unchanged.
            get { return (_value == null || _originalValue == null) && _value != _originalValue || (_value != null && !_value.Equals(_originalValue));
            }
        }

        public HistoryLogPropertyValueInfo(HistoryLogPropertyInfo property, object originalValue, object value)
        {
            _property = property;
            _originalValue = originalValue;
            _value = value;
        }

        public int CompareTo(HistoryLogPropertyValueInfo other)
        {
            // Culture-sensitive string comparison of display names; it decides the order produced
            // by the Sort calls before history is saved.
            return _property.DisplayName.CompareTo(other.Property.DisplayName);            
        }

        public static string GetValueString(object value)
        {
            string result = string.Empty;

            if (value == null)
                return result;

            // Switches on the full runtime type name. A boxed nullable DateTime with a value
            // arrives as DateTime and gets the same fixed day/month/year 24-hour pattern, while
            // null already returned an empty string above.
            switch (value.GetType().ToString())
            {
                case "System.DateTime":
                    result = ((DateTime)value).ToString("dd/MM/yyyy HH:mm:ss");
                    break;
                case "Csla.SmartDate":
                    result = ((Csla.SmartDate)value).ToString("dd/MM/yyyy HH:mm:ss");
                    break;
                default:
                    result = value.ToString();
                    break;
            }

            return result;
        }
    }
}
