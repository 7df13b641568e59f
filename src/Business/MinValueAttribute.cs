using System;
using System.ComponentModel.DataAnnotations;

namespace CoreLibrary.Business
{
    /// <summary>
    /// Atributo utilizado para validar valor mínimo de uma propriedade.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MinValueAttribute : ValidationAttribute
    {
        private Object _ruleValue;

        /// <summary>
        /// minValue is converted to the property value's type before the value's own CompareTo.
        /// </summary>
        public MinValueAttribute(Object minValue)
        {
            _ruleValue = minValue;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Ignora validação de valores nulos
            if (value == null)
            {
                return ValidationResult.Success;
            }

            // Verifica se valor é válido
            if (((IComparable)value).CompareTo(Convert.ChangeType(_ruleValue, value.GetType())) >= 0)
            {
                return ValidationResult.Success;
            }

            // Utiliza valor do atributo
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                return new ValidationResult(ErrorMessage);
            }

            // Utiliza valor da propriedade caso ErrorMessage e ErrorMessageResourceName seja nulos
            String displayName = null;

            if (ErrorMessageResourceName != null && ErrorMessageResourceType == null)
            {
                displayName = ErrorMessageResourceName;
            }
            else
            {
                displayName = validationContext.DisplayName;
            }

            return new ValidationResult(String.Format("O campo {0} não pode ser menor que {1}.", displayName, _ruleValue.ToString()));
        }
    }
}
