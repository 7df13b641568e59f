using System;
using System.ComponentModel.DataAnnotations;

namespace CoreLibrary.Business
{
	/// <summary>
	/// Atributo utilizado para validar CNPJ
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class CnpjRequiredAttribute : ValidationAttribute
	{
		/// <summary>
		/// Null or empty values pass, so this attribute only checks the format and never requires a
		/// value. A non-string value makes the cast throw.
		/// </summary>
		protected override ValidationResult IsValid(object value, ValidationContext validationContext)
		{
            // Ignora validação de valores em branco
            if (string.IsNullOrEmpty((String)value))
            {
                return ValidationResult.Success;
            }

            // Verifica se CNPJ é válido
			if (Otimiza.Validations.CnpjValid((string)value))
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

            // With a resource name but no resource type, the name itself is used as the field
            // label. Otherwise the context's display name is used.
            if (ErrorMessageResourceName != null && ErrorMessageResourceType == null)
            {
                displayName = ErrorMessageResourceName;
            }
            else
            {
                displayName = validationContext.DisplayName;
            }

            return new ValidationResult(string.Format("O campo {0} não possui CNPJ válido", displayName));
		}
	}
}
