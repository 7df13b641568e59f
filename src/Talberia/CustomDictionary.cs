using System;
using System.Collections.Generic;

namespace Talberia
{
    /// <summary>
    /// Key and value pairs kept in the order they were added, read by position.
    /// </summary>
    [Serializable]
    public class CustomDictionary<TKey, TValue> : List<KeyValuePair<TKey, TValue>>
    {
        public void Add(TKey key, TValue value)
        {
            Add(new KeyValuePair<TKey, TValue>(key, value));
        }
    }
}
