namespace Talberia
{
    public static class StringExtensions
    {
        /// <summary>
        /// Removes the mask characters (separators such as '-', '.', '/', ' ') and keeps letters and digits.
        /// </summary>
        public static string RemoveMask(this string value)
        {
            if (value == null)
                return null;

            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
