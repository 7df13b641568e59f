using System;
using System.Reflection;
using System.Collections.Generic;
using CoreLibrary.Business;
using Csla;
using CoreLibrary.BusinessHistory.Core;

namespace CoreLibrary.BusinessHistory.Core
{
    /// <summary>
    /// Per-type cache of properties recorded in history, walked from the concrete type up to but
    /// not including CytatorBusinessBase.
    /// </summary>
    public static class HistoryLogManager
    {
        static Dictionary<Type, List<HistoryLogPropertyInfo>> _propertyList = new Dictionary<Type, List<HistoryLogPropertyInfo>>();

        public static List<HistoryLogPropertyInfo> GetPropertyList(Type currentType)
        {
            #region Verificação para ver se já existe a lista pronta.
            // This read takes the same lock as the add. Two threads that both miss may each build
            // a list, and the locked check below keeps the first one stored.
            lock (_propertyList)
                if (_propertyList.ContainsKey(currentType))
                    return _propertyList[currentType];

            Type originalType = currentType;
            List<HistoryLogPropertyInfo> managedPropertyList = new List<HistoryLogPropertyInfo>();
            #endregion

            #region Found em todos os campos
            do
            {
                foreach (PropertyInfo property in currentType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    //Pular os que não são do tipo que estamos pesquisando.
                    if (property.DeclaringType != currentType)
                        continue;

                    // Skips delegate-typed properties and those marked NotNotifyPropertyChange or
                    // NotUndoable, such as HistoryLogObjectName and HistoryLogId. Properties whose
                    // type implements INoticeable are skipped as well.
                    if (property.PropertyType.IsSubclassOf(typeof(MulticastDelegate)) || NotNotifyPropertyChange(property))
                        continue;

                    //Ignorar os campos complexos
                    if (typeof(INoticeable).IsAssignableFrom(property.PropertyType))
                        continue;

                    managedPropertyList.Add(new HistoryLogPropertyInfo(property));
                }

                currentType = currentType.BaseType;

            } while (currentType != typeof(CoreLibrary.Business.Core.CytatorBusinessBase));
            #endregion

            #region Verificação para ver se guardou, caso alguém já tenha guardado

            // Whichever list was stored first is returned to every caller.
            lock (_propertyList)
            {
                if (!_propertyList.ContainsKey(originalType))
                    _propertyList.Add(originalType, managedPropertyList);
                else
                    managedPropertyList = _propertyList[originalType];
            }
            #endregion

            return managedPropertyList;
        }

        static bool NotNotifyPropertyChange(PropertyInfo Property)
        {
            return Attribute.IsDefined(Property, typeof(NotNotifyPropertyChangeAttribute))
                || Attribute.IsDefined(Property, typeof(NotUndoableAttribute));
        }
    }
}
