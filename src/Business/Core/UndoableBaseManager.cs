/*
 * Caches, for each runtime type, the instance fields that UndoableBase snapshots. The fields are
 * split into plain fields and fields holding IUndoableObject children. GetFieldList builds and
 * stores both lists at once, so it must be called for a type before GetUndoableFieldList, which
 * otherwise throws KeyNotFoundException. Both dictionaries are guarded by the lock on _fieldList.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace CoreLibrary.Business.Core
{
    public static class UndoableBaseManager
    {
        static Dictionary<Type, List<FieldInfo>> _fieldList = new Dictionary<Type, List<FieldInfo>>();
        static Dictionary<Type, List<FieldInfo>> _undoableFieldList = new Dictionary<Type, List<FieldInfo>>();
        
        public static List<FieldInfo> GetFieldList(Type currentType)
        {
            // Reads and adds take the same lock, since several threads may reach a new type.
            lock (_fieldList)
                if (_fieldList.ContainsKey(currentType))
                    return _fieldList[currentType];

            Type originalType = currentType;
            List<FieldInfo> managedFields = new List<FieldInfo>();
            List<FieldInfo> undoableFields = new List<FieldInfo>();

            do
            {
                // The walk stops when BaseType reaches UndoableBase, so the type must derive from
                // it. Fields declared on UndoableBase itself or its bases are not included.
                foreach (FieldInfo field in currentType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // The DeclaringType check keeps inherited public or protected fields from
                    // being added once per level. Delegate-typed fields, such as event backing
                    // fields, and fields marked NotUndoable are skipped.
                    if (field.DeclaringType == currentType && !field.FieldType.IsSubclassOf(typeof(MulticastDelegate)) && !NotUndoableField(field))
                    {
                        if (typeof(IUndoableObject).IsAssignableFrom(field.FieldType))
                            undoableFields.Add(field);
                        else
                            managedFields.Add(field);
                    }
                }
                currentType = currentType.BaseType;

            } while (currentType != typeof(UndoableBase));

            lock (_fieldList)
            {
                // Another thread may have stored the lists meanwhile; they are then returned.
                if (_fieldList.ContainsKey(originalType))
                    return _fieldList[originalType];

                _fieldList.Add(originalType, managedFields);
                _undoableFieldList.Add(originalType, undoableFields);
            }

            return managedFields;
        }

        static bool NotUndoableField(FieldInfo field)
        {
            // Passing false for inherit means only an attribute placed directly on this field
            // counts.
            return field.IsDefined(typeof(NotUndoableAttribute), false);
        }

        public static List<FieldInfo> GetUndoableFieldList(Type currentType)
        {
            lock (_fieldList)
                return _undoableFieldList[currentType];
        }
    }
}
