using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel.DataAnnotations;

namespace CoreLibrary.Business
{
    /// <summary>
    /// Classe modificada para remover a integração com o Csla.
    /// </summary>
    public class PropertyRules
    {
        /// <summary>
        /// Informação da propriedade no que está sendo validado.
        /// </summary>
        public PropertyInfo PropertyInfo { get; set; }

        /// <summary>
        /// Informa se existe alguma regra de validação para esta propriedade.
        /// </summary>
        public bool HasValidationRules => ValidationRules != null && ValidationRules.Count > 0;

        /// <summary>
        /// Coleção de regras do Csla para a validação da propriedade.
        /// </summary>
        public List<ValidationAttribute> ValidationRules { get; set; }

        /// <summary>
        /// Coleção de propriedades quando a propriedade possui o atributo DependantProperty, ela será adcionada a este valor caso exista.
        /// </summary>
        public List<String> DependantProperties { get; set; }
    }
}
