using System;

#if !(ANDROID || IOS || UWP)
#endif
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel.DataAnnotations;

namespace CoreLibrary.Business
{
    /// <summary>
    /// Classe modificada para remover a integração com o Csla.
    /// </summary>
    public static class ValidationRulesManager
    {
        private static Dictionary<Type, Dictionary<string, PropertyRules>> _propertiesForType = new Dictionary<Type, Dictionary<string, PropertyRules>>();

        /// <summary>
        /// Retorna o objeto PropertyRules que de uma determinada propriedade da classe.
        /// </summary>
        /// <param name="currentType">Tipo do objeto que está contido a propriedade.</param>
        /// <param name="propertyName">Nome de uma propriedade valida para o tipo.</param>
        /// <returns>Retorna o objeto PropertyRules que de uma determinada propriedade da classe.</returns>
        public static PropertyRules GetRulesForProperty(Type currentType, string propertyName)
        {
            var rules = GetProperties(currentType);
            if (rules.ContainsKey(propertyName))
                return rules[propertyName];
            else
                return null;
        }

        /// <summary>
        /// Retorna todas as regras de todas as propriedades da classe. O resultado desta função é armazenado em um cache para que a mesma coisa não seja procurada várias vezes.
        /// </summary>
        /// <param name="currentType">>Tipo do objeto que está contido a propriedade.</param>
        /// <returns>Retorna todas as regras de todas as propriedades da classe.</returns>
        public static Dictionary<String, PropertyRules> GetProperties(Type currentType)
        {
            // The lookup takes the same lock as the add below, since another thread may be adding.
            lock (_propertiesForType)
                if (_propertiesForType.ContainsKey(currentType))
                    return _propertiesForType[currentType];

            var result = new Dictionary<String, PropertyRules>();

            foreach (var prop in currentType.GetProperties(BindingFlags.Public | BindingFlags.Instance).AsEnumerable())
            {
                var classPropDesc = new PropertyRules();
                var rulesIncluded = false;

                // determina as propriedades dependentes do valor da PropertyInfo atual
                var dependantProperties = new List<string>();
                GetDependantPropertiesForProperty(currentType, prop, dependantProperties);
                if (dependantProperties.Count > 0)
                {
                    // remove a propriedade do current property da lista de propriedades dependentes.
                    if (dependantProperties.Contains(prop.Name))
                    {
                        dependantProperties.Remove(prop.Name);
                    }

                    classPropDesc.DependantProperties = dependantProperties;
                    rulesIncluded = true;
                }

                var baseRules = (ValidationAttribute[])prop.GetCustomAttributes(typeof(ValidationAttribute), true);

                if (baseRules.Length > 0)
                {
                    classPropDesc.ValidationRules = new List<ValidationAttribute>(baseRules);
                    rulesIncluded = true;
                }

                // adiciona a configuração da regra da propriedade a lista apenas se houver uma propriedade dependente ou uma regra
                if (rulesIncluded)
                {
                    classPropDesc.PropertyInfo = prop;
                    result.Add(prop.Name, classPropDesc);
                }
            }

            lock (_propertiesForType)
            {
                if (!_propertiesForType.ContainsKey(currentType))
                    _propertiesForType.Add(currentType, result);
                else
                    result = _propertiesForType[currentType];
            }

            return result;
        }

        /// <summary>
        /// Método recursivo para obter a lista de todos os nomes das propriedades que esta ligado ao valor sendo
        /// validado atualmente.
        /// </summary>
        /// <param name="currentType">O tipo do objeto que contém a propriedade.</param>
        /// <param name="property">A propriedade para qual será verificado as propriedades dependentes.</param>
        /// <param name="dependantPropertyList">A lista de propriedades dependentes do valor sendo validado atualmente.</param>
        private static void GetDependantPropertiesForProperty(Type currentType, PropertyInfo property,
                                                             List<string> dependantPropertyList)
        {
            object[] attributes = property.GetCustomAttributes(typeof(DependantPropertyAttribute), true);

            // o valor da propriedade final possui o atributo 'Dependant propertyAttribute'
            if (attributes != null)
            {
                foreach (var attribute in attributes)
                {
                    var dependantPropertyAttribute = (DependantPropertyAttribute)attribute;
                    if (!dependantPropertyList.Contains(dependantPropertyAttribute.DependantPropertyName))
                    {

                        // adiciona a lista de propriedades dependentes
                        dependantPropertyList.Add(dependantPropertyAttribute.DependantPropertyName);

                        var dependantProperty =
#if (ANDROID || IOS || UWP)
                            currentType.GetProperties().FirstOrDefault(s => s.Name == dependantPropertyAttribute.DependantPropertyName);
#else
                            currentType.GetProperties(BindingFlags.Public | BindingFlags.Instance).
                                        FirstOrDefault(s => s.Name == dependantPropertyAttribute.DependantPropertyName);
#endif

                        if (dependantProperty == null)
                            throw new Exception(string.Format("O atributo DependantProperty aplicado a propriedade '{0}' da classe '{1}' faz referência a propriedade '{2}' que não foi encontrada.", property.Name, currentType.Name, dependantPropertyAttribute.DependantPropertyName));

                        GetDependantPropertiesForProperty(currentType, dependantProperty, dependantPropertyList);
                    }
                }
            }
        }
    }
}
