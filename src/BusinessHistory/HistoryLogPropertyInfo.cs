/*
 * Wraps a tracked property's PropertyInfo together with its name and a display name, both worked
 * out once in the constructor.
 */
using System;
using System.Reflection;
using System.ComponentModel;
using Talberia.Utils;

namespace CoreLibrary.BusinessHistory
{
    [Serializable]
    public class HistoryLogPropertyInfo
    {
        PropertyInfo _propertyInfo;
        string _displayName;
        string _propertyName;

        public PropertyInfo PropertyInfo
        {
            get { return _propertyInfo; }
        }

        public string DisplayName
        {
            get { return _displayName; }
        }

        public string PropertyName
        {
            get { return _propertyName; }
        }

        public HistoryLogPropertyInfo(PropertyInfo propertyInfo)
        {
            _propertyInfo = propertyInfo;
            _displayName = GetDisplayName(_propertyInfo);
            _propertyName = propertyInfo.Name;
        }

        /// <summary>
        /// DisplayNameAttribute is checked first, then DataAnnotations DisplayAttribute.Name. When
        /// neither is present or the result is empty, the property name is passed to
        /// PropertyUtil.GetLabel.
        /// </summary>
        public static string GetDisplayName(PropertyInfo Property)
        {
            string result = string.Empty;

            if (Attribute.IsDefined(Property, typeof(DisplayNameAttribute)))
                result = ((DisplayNameAttribute)Property.GetCustomAttributes(typeof(DisplayNameAttribute), true)[0]).DisplayName;
            else if (Attribute.IsDefined(Property, typeof(System.ComponentModel.DataAnnotations.DisplayAttribute)))
                result = ((System.ComponentModel.DataAnnotations.DisplayAttribute)Property.GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.DisplayAttribute), true)[0]).Name;

            if (string.IsNullOrEmpty(result))            
                result = PropertyUtil.GetLabel(Property.Name);

            return result;
        }
    }
}
