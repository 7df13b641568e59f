/*
 * Extension methods that pull one column, by index or by name, out of every row in a list,
 * yielding the values lazily in row order. Each row is used as dynamic, so its indexer is resolved
 * at run time against the row's actual type.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace CoreLibrary.Connector
{
    public static class ListExtension
    {
        public static IEnumerable<Double> Columns(this List<Object> rows, Int32 columnIndex)
        {
            foreach (dynamic row in rows)
            {
                var value = new Double();

                Object dataValue = row[columnIndex];

                if (dataValue != null)
                    value = Convert.ToDouble(dataValue);

                yield return value;
            }
        }

        public static IEnumerable<T> Columns<T>(this List<Object> rows, Int32 columnIndex)
        {
            foreach (dynamic row in rows)
            {
                // This default is what a null cell yields: for T = Int32? that is null, for T =
                // Int32 it is 0.
                T value = default(T);

                Object dataValue = row[columnIndex];

                // Converted to T (its underlying type when T is Nullable), so an Int32 reads as
                // Int64.
                if (dataValue != null)
                    value = (T)Convert.ChangeType(dataValue, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));

                yield return value;
            }
        }

        public static IEnumerable<Double> Columns(this List<Object> rows, String column)
        {
            foreach (dynamic row in rows)
            {
                Double value = new Double();

                Object dataValue = row[column];

                if (dataValue != null)
                    value = Convert.ToDouble(dataValue);

                yield return value;
            }
        }

        public static IEnumerable<T> Columns<T>(this List<Object> rows, String column)
        {
            foreach (dynamic row in rows)
            {
                T value = default(T);

                Object dataValue = row[column];

                // Nullable T is unwrapped for ChangeType: with T = Int32? and a cell holding 5L,
                // ChangeType gets Int32 and returns 5, which the cast then unboxes as Int32?.
                if (dataValue != null)
                    value = (T)Convert.ChangeType(dataValue, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));

                yield return value;
            }
        }
    }
}
