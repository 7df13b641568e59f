using System;
using System.ComponentModel.DataAnnotations;

namespace CoreLibrary.Business
{
    /// <summary>
    /// Atributo utilizado para validar CPF.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CpfRequiredAttribute : ValidationAttribute
    {
        /// <summary>
        /// Null or empty values pass, so combine this with ValueRequired when a value is mandatory.
        /// A non-string value makes the cast throw.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Ignora validação de valores em branco
            if (string.IsNullOrEmpty((String)value))
            {
                return ValidationResult.Success;
            }

            // Verifica se CPF é válido
            if (Otimiza.Validations.CpfValid((string)value))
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

            // The same label rule as the other attributes: the resource name is used only when
            // there is no resource type.
            if (ErrorMessageResourceName != null && ErrorMessageResourceType == null)
            {
                displayName = ErrorMessageResourceName;
            }
            else
            {
                displayName = validationContext.DisplayName;
            }

            return new ValidationResult(string.Format("O campo {0} não possui CPF válido", displayName));
        }
    }
}
