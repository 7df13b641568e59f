using System;
using System.ComponentModel.DataAnnotations;

namespace CoreLibrary.Business
{
	/// <summary>
	/// Atributo utilizado para validar CPF ou CNPJ
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class CpfCnpjRequiredAttribute : ValidationAttribute
	{
		/// <summary>
		/// Null or empty values pass. The value is accepted if it is either a valid CPF or a valid
		/// CNPJ.
		/// </summary>
		protected override ValidationResult IsValid(object value, ValidationContext validationContext)
		{
            // Ignora validação de valores em branco
            if (string.IsNullOrEmpty((String)value))
            {
                return ValidationResult.Success;
            }

            // Verifica se CPF ou CNPJ são válidos
            if (Otimiza.Validations.CpfValid((string)value) || Otimiza.Validations.CnpjValid((string)value))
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

            // The label comes from ErrorMessageResourceName only when no resource type is set.
            // Otherwise the context's display name is used.
            if (ErrorMessageResourceName != null && ErrorMessageResourceType == null)
            {
                displayName = ErrorMessageResourceName;
            }
            else
            {
                displayName = validationContext.DisplayName;
            }

            return new ValidationResult(string.Format("O campo {0} não possui CPF ou CNPJ válido", displayName));
		}
	}
}
