using System;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlTypes;

namespace CoreLibrary.Business
{
	/// <summary>
	/// Atributo utilizado quando o valor deve ser obrigatoriamente preenchido (ignora string vazia).
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class ValueRequiredAttribute : ValidationAttribute
	{
        /// <summary>
        /// 1753-01-01 is the lowest value SQL Server datetime can hold, so earlier dates count as
        /// empty.
        /// </summary>
        private static DateTime _minSqlDateTime = new DateTime(1753, 1, 1);

		protected override ValidationResult IsValid(object value, ValidationContext validationContext)
		{
            // Verifica se valor apresenta conteúdo de acordo com tipo
            bool isValueNotEmpty = (value != null);

            if(isValueNotEmpty)
            {
                Type valueType = value.GetType();

                if (valueType == typeof(String))
                {
                    // Caso seja do tipo string, verifica se campo está preenchido
                    isValueNotEmpty = !string.IsNullOrEmpty((String)value);
                }
                else if(valueType == typeof(DateTime))
                {
                    // Caso seja do tipo DateTIme, verifica se não é representada como SQLDate mínima (01/01/1753)
                    DateTime valueAsDate = (DateTime)value;

                    // DateTime.MaxValue also counts as empty, so both DateTime.MinValue and
                    // MaxValue fail.
                    isValueNotEmpty = (valueAsDate >= _minSqlDateTime && valueAsDate < DateTime.MaxValue);
                }
                else
                {
                    // Caso valor seja um número, verifica se valor é zero; any other non-null
                    // reference, such as an array, is filled
                    object zero = valueType.IsValueType ? Activator.CreateInstance(valueType, true) : null;
                    isValueNotEmpty = !value.Equals(zero);
                }                
            }

            if(isValueNotEmpty)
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

			return new ValidationResult(string.Format("O campo {0} é requerido", displayName));
		}
	}
}
