using System;
using System.ComponentModel.DataAnnotations;

namespace CoreLibrary.Business
{
    /// <summary>
    /// Atributo utilizado para validar tamanho máximo de uma propriedade.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class StringMaxLengthAttribute : ValidationAttribute
    {
        private Int32 _maxLength;

        public StringMaxLengthAttribute(Int32 maxLength)
        {
            _maxLength = maxLength;
        }

        /// <summary>
        /// Null is treated as an empty string with length 0, so null always passes. A non-string
        /// value makes the cast throw.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Trata propriedades de valores nulos como strings vazias
            if (value == null)
            {
                value = string.Empty;
            }
            
            // Verifica se valor é válido
            if (((String)value).Length <= _maxLength)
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

            return new ValidationResult(string.Format("O campo {0} não pode exceder {1} caracteres", displayName, _maxLength.ToString()));
        }
    }
}
