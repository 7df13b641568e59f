/*
 * Maps OperationTypes values to one-letter codes and display names, kept as an ordered list of
 * key/value entries. GetKey, GetValue and GetEnum translate through the position of each entry in
 * the order given by Enum.GetValues. The entries added in AddItems must therefore stay in the same
 * order as the enum's values. Get(string) builds a separate list with an extra leading entry, and
 * the translation methods do not use that list.
 */
using System;
using Talberia;

namespace CoreLibrary.BusinessHistory
{
    [Serializable]
    public class OperationTypeListValue : CustomDictionary<string, string>
    {
        private static OperationTypeListValue _instance;
        private static Array _enumValues;

        /// <summary>
        /// Never assigned here, so it holds the enum's zero value; GetEnum returns it for empty or
        /// unknown keys.
        /// </summary>
        private static OperationTypes _default;

        public static OperationTypes Default
        {
            get { return _default; }
        }

        private OperationTypeListValue(string initialValue)
        {
            this.AddItems(initialValue);
        }

        /// <summary>
        /// The shared instance has no empty entry, so entry i matches the i-th value of
        /// OperationTypes. The lazy initialization has no lock; the enum values are set before the
        /// instance, so a thread that sees the instance also finds them.
        /// </summary>
        public static OperationTypeListValue Get()
        {
            if (_instance == null)
            {
                _enumValues = Enum.GetValues(typeof(OperationTypes));
                _instance = new OperationTypeListValue(string.Empty);
            }

            return _instance;
        }

        public static OperationTypeListValue Get(string initialValue)
        {
            return new OperationTypeListValue(initialValue);
        }

        private void AddItems(string initialValue)
        {
            // The extra entry, keyed by the empty string, goes first and shifts every position by
            // one; the shared instance is built without it.
            if (initialValue != string.Empty)
                this.Add(string.Empty, initialValue);

            this.Add("C", "CRIADO");
            this.Add("U", "ATUALIZADO");
            this.Add("D", "EXCLUÍDO");
            this.Add("I", "INFORMAÇÃO");
        }

        public static string GetKey(OperationTypes tipo)
        {
            OperationTypeListValue operationTypeList = OperationTypeListValue.Get();
            // The enum position picks the entry: the second enum value gives index 1, key "U" and
            // value "ATUALIZADO".
            int enumIndex = Array.IndexOf(_enumValues, tipo);
            return operationTypeList[enumIndex].Key;
        }

        public static string GetValue(OperationTypes tipo)
        {
            OperationTypeListValue operationTypeList = OperationTypeListValue.Get();
            int enumIndex = Array.IndexOf(_enumValues, tipo);
            return operationTypeList[enumIndex].Value;
        }

        public static OperationTypes GetEnum(string key)
        {
            // Null or empty keys return the default without a scan. Otherwise the first entry with
            // an equal, case-sensitive key decides; for "D" the scan stops at index 2 and returns
            // the third enum value.
            if (string.IsNullOrEmpty(key))
                return _default;

            OperationTypeListValue operationTypeList = OperationTypeListValue.Get();

            for (int i = 0; i < operationTypeList.Count; i++)
            {
                if (operationTypeList[i].Key == key)
                {
                    return (OperationTypes)_enumValues.GetValue(i);
                }
            }

            return _default;
        }
    }
}
