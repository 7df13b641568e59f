/*
 * Declares a contract that exposes one ValidationRule, and an enumeration that names the kinds of
 * rule.
 */
using Csla;
using Talberia;

namespace CoreLibrary.Business
{
    public interface IValidationRule
    {
        #region Propriedades

        ValidationRule ValidationRule { get; }

        #endregion
    }

    public enum RuleType
    {
        /// <summary>
        /// Explicit values keep each member's number fixed even if members are reordered.
        /// </summary>
        StringRequired = 0,
        StringMaxLength = 1,
        MinValue = 2,
        MaxValue = 3,
        GuidRequired = 4,
        CpfRequired = 5,
        CnpjRequired = 6,
        CpfCnpjRequired = 7,
        Custom = 8
    }
}
