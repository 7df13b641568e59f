/*
 * Builds display labels from identifiers: underscores become spaces, and a space is inserted
 * before each capital that starts a word.
 */
using System.Text;

namespace Talberia.Utils
{
    public static class PropertyUtil
    {
        /// <summary>
        /// A label from a PascalCase name: "DataCadastro" becomes "Data Cadastro".
        /// </summary>
        public static string GetLabel(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            var sb = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '_')
                {
                    sb.Append(' ');
                    continue;
                }
                // A space goes before a capital that follows a lowercase letter, or before the
                // last capital of an acronym when a lowercase letter follows it, so "XMLFile"
                // gives "XML File".
                if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                    sb.Append(' ');
                sb.Append(c);
            }
            // Trim removes the spaces left by leading or trailing underscores.
            return sb.ToString().Trim();
        }
    }
}
