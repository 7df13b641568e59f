/*
 * Validates CPF and CNPJ numbers. Mask characters are stripped, the digit count is checked,
 * numbers made of one repeated digit are rejected, and both check digits are recomputed modulo 11
 * and compared.
 */
using System.Linq;

namespace Otimiza
{
    /// <summary>
    /// Check digits of Brazilian taxpayer numbers: CPF (11 digits) and CNPJ (14 digits). Masks are ignored.
    /// </summary>
    public static class Validations
    {
        public static bool CpfValid(string cpf)
        {
            var digits = Digits(cpf);
            // Repeated digits are rejected because, for example, "11111111111" would pass both
            // check digit sums.
            if (digits == null || digits.Length != 11 || digits.All(d => d == digits[0]))
                return false;

            // The second sum takes 10 digits with weights 11 down to 2, so it includes the first
            // check digit.
            return digits[9] == CheckDigit(digits, 9, 10) && digits[10] == CheckDigit(digits, 10, 11);
        }

        public static bool CnpjValid(string cnpj)
        {
            var digits = Digits(cnpj);
            if (digits == null || digits.Length != 14 || digits.All(d => d == digits[0]))
                return false;

            return digits[12] == CnpjCheckDigit(digits, 12) && digits[13] == CnpjCheckDigit(digits, 13);
        }

        private static int[] Digits(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Only '.', '-', '/' and space are dropped; any other non-digit makes Digits return
            // null, and then both checks return false.
            var kept = value.Where(c => !".-/ ".Contains(c)).ToArray();
            if (kept.Any(c => !char.IsDigit(c)))
                return null;

            return kept.Select(c => c - '0').ToArray();
        }

        /// <summary>CPF: weights firstWeight down to 2 over the first count digits.</summary>
        private static int CheckDigit(int[] digits, int count, int firstWeight)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
                sum += digits[i] * (firstWeight - i);

            int rest = sum % 11;
            // A remainder of 0 or 1 gives digit 0; a sum of 54 leaves 10 and gives digit 1.
            return rest < 2 ? 0 : 11 - rest;
        }

        /// <summary>CNPJ: weights cycle 2..9 from the rightmost of the first count digits.</summary>
        private static int CnpjCheckDigit(int[] digits, int count)
        {
            int sum = 0;
            // Read from the left, the weights for count 12 are 5,4,3,2,9,8,7,6,5,4,3,2, and for
            // count 13 they are 6,5,4,3,2,9,8,7,6,5,4,3,2.
            for (int i = count - 1, weight = 2; i >= 0; i--, weight = weight == 9 ? 2 : weight + 1)
                sum += digits[i] * weight;

            int rest = sum % 11;
            return rest < 2 ? 0 : 11 - rest;
        }
    }
}
