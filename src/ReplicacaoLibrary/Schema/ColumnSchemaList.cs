/*
 * Builds a table's column list with two queries on the caller's open connection. The first is a
 * zero-row select run with KeyInfo; each row of its reader's schema table becomes a ColumnSchema,
 * except columns marked hidden. The second reads information_schema and sets collation on the
 * matching character columns. QuoteTableName turns the caller's table name into fully bracketed
 * parts for the first query and supplies the bare last part for the second. The string indexer
 * finds columns ignoring case.
 */
using System.Collections.Generic;
using System.Data;
using System;
using System.Text;
using System.Text.RegularExpressions;
using CoreLibrary;
using Csla.Data;

namespace ReplicacaoLibrary.Schema
{
    [Serializable]
    public class ColumnSchemaList : List<ColumnSchema>
    {
        /// <summary>
        /// Scans the list in order and returns the first name that matches ignoring case, or null
        /// when none does.
        /// </summary>
        public ColumnSchema this[string name]
        {
            get
            {
                foreach (ColumnSchema item in this)
                {
                    if (item.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                        return item;
                }
                return null;
            }
        }

        public ColumnSchemaList()
        {
        }

        private ColumnSchemaList(CytatorSqlCommand cm)
        {
            ExecuteFetch(cm);
        }

        public static ColumnSchemaList GetColumnSchemaList(CytatorSqlConnection connection, string tableName)
        {
            ColumnSchemaList columnSchemaList = null;

            using (CytatorSqlCommand cm = connection.CreateCommand())
            {
                cm.CommandType = CommandType.Text;
                // The 0=1 filter returns no rows but still yields the column schema. For example
                // "dbo.Pessoa" becomes select * from [dbo].[Pessoa] where 0=1, and a null name
                // becomes "[]".
                cm.CommandText = string.Format("select * from {0} where 0=1", QuoteTableName(tableName ?? string.Empty));

                columnSchemaList = GetColumnSchemaList(cm);
            }

            using (CytatorSqlCommand cm = connection.CreateCommand())
            {
                // information_schema names the table without its schema or brackets, so only the
                // last part of the quoted name is compared: "[dbo].[My.Table]" gives "My.Table".
                string name = Regex.Match(QuoteTableName(tableName ?? string.Empty), @"\[((?:[^\]]|\]\])*)\]$").Groups[1].Value.Replace("]]", "]");

                cm.CommandType = CommandType.Text;
                // Single quotes are doubled for the SQL literal. Rows with a null collation are
                // left out, so only columns that have a collation come back.
                cm.CommandText = string.Format("select column_name, collation_name from information_schema.columns where table_name = '{0}' and collation_name is not null", name.Replace("'", "''"));

                columnSchemaList.UpdateSchemaWithCollation(cm);
            }
            return columnSchemaList;
        }

        public static ColumnSchemaList GetColumnSchemaList(CytatorSqlCommand cm)
        {
            return new ColumnSchemaList(cm);
        }

        /// <summary>
        /// Splits the name on dots that lie outside brackets. Bracketed text is taken as written,
        /// with "]]" read as one "]". Each part is then wrapped in brackets with any "]" doubled.
        /// For example dbo.[My.Table] gives "dbo" and "My.Table", which become [dbo].[My.Table]. A
        /// name that is already quoted comes back unchanged.
        /// </summary>
        private static string QuoteTableName(string tableName)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            bool inBrackets = false;

            for (int i = 0; i < tableName.Length; i++)
            {
                char c = tableName[i];
                if (inBrackets)
                {
                    if (c == ']')
                    {
                        // Inside brackets a doubled "]]" stands for a literal "]", and i++ skips
                        // its second character so the bracket stays open.
                        if (i + 1 < tableName.Length && tableName[i + 1] == ']')
                        {
                            current.Append(']');
                            i++;
                        }
                        else
                            inBrackets = false;
                    }
                    else
                        current.Append(c);
                }
                else if (c == '[')
                    inBrackets = true;
                else if (c == '.')
                {
                    parts.Add(current.ToString());
                    current.Length = 0;
                }
                else
                    current.Append(c);
            }
            // The final part is added after the loop, so a trailing dot yields an empty last part,
            // as in "dbo." becoming [dbo].[].
            parts.Add(current.ToString());

            return string.Join(".", parts.ConvertAll(p => "[" + p.Replace("]", "]]") + "]").ToArray());
        }

        private void ExecuteFetch(CytatorSqlCommand cm)
        {
            // With KeyInfo the schema table fills key columns such as IsKey, and the provider may
            // add hidden key columns that the loop below drops.
            using (var dr = cm.ExecuteReader(CommandBehavior.KeyInfo))
            {
                DataTable table = dr.GetSchemaTable();

                foreach (DataRow row in table.Rows)
                {
                    var isHiddenObj = row["IsHidden"];
                    // The row indexer gives DBNull.Value, not null, for a missing value, so the
                    // "is Boolean" test is what keeps such columns. Only a boxed true excludes a
                    // column.
                    if (isHiddenObj == null || !(isHiddenObj is Boolean) || !(Boolean)isHiddenObj)
                    {
                        // The IsHidden Column might be null
                        // We ignore columns marked as hidden
                        Add(ColumnSchema.GetColumn(row));
                    }
                }
            }
        }

        /// <summary>
        /// Columns that get no row keep an empty CollationName. If a name is returned twice, the
        /// last row wins.
        /// </summary>
        private void UpdateSchemaWithCollation(CytatorSqlCommand cm)
        {
            using (SafeDataReader dr = new SafeDataReader(cm.ExecuteReader()))
            {
                string columnName = string.Empty;
                string collationName = string.Empty;


                while (dr.Read())
                {
                    columnName = dr.GetString("column_name");
                    collationName = dr.GetString("collation_name");

                    // Name matching here is case-sensitive, unlike the string indexer. A column of a
                    // same-named table in another schema matches none and is skipped.
                    var c = this.Find(s => s.Name.Equals(columnName));

                    if (c != null)
                        c.CollationName = collationName;
                }
            }
        }
    }
}
