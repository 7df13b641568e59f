/*
 * Builds and caches, per type, the ValidationRules read from attributes on its public instance
 * properties. Each attribute implementing IValidationRule yields a ValidationRule that is stamped
 * with its property and bound to a validation method found by reflection. Each property's
 * DependantProperty attributes are followed transitively to list the properties it affects. A bad
 * custom method signature or dependant name throws while the rules are built; since nothing is
 * cached then, every lookup of that type fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using CoreLibrary.Business;

namespace CoreLibrary.Business.Core
{
    public static class ValidationRulesManager
    {
        /// <summary>
        /// Shared by all threads; each access locks on the dictionary itself.
        /// </summary>
        private static Dictionary<Type, ValidationRules> _rulesForType = new Dictionary<Type, ValidationRules>();

        /// <summary>
        /// Builds the rules for a type once and caches them. The lookup takes the same lock as the
        /// add. If two threads build at the same time, the entry added first wins and the other
        /// result is dropped.
        /// </summary>
        public static ValidationRules GetValidationRules(Type currentType)
        {
            lock (_rulesForType)
                if (_rulesForType.ContainsKey(currentType))
                    return _rulesForType[currentType];

            ValidationRules validationRules = new ValidationRules();

            PropertyInfo[] propertyInfoArray = currentType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // GetMethods does not return private methods declared in base classes, so a rule
            // method inherited from a base type must be at least protected to be found.
            MethodInfo[] methodInfoArray = currentType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (PropertyInfo propertyInfo in propertyInfoArray)
            {
                // Every attribute is checked, and only those implementing IValidationRule produce
                // rules, so one property can carry several rules.
                object[] attributes = propertyInfo.GetCustomAttributes(true);

                if (attributes != null)
                {
                    foreach (object attribute in attributes)
                    {
                        if (attribute is IValidationRule)
                        {
                            ValidationRule rule = ((IValidationRule)attribute).ValidationRule;
                            rule.PropertyName = propertyInfo.Name;
                            rule.PropertyInfo = propertyInfo;

                            if (rule.RuleType == RuleType.Custom)
                            {
                                // A custom rule names its method in RuleValue, matched by exact
                                // name; with overloads, only the first match reflection returns is
                                // checked. For a string property Name with RuleValue "CheckName",
                                // bool CheckName(string value, RuleArgs e) and bool
                                // CheckName(RuleArgs e) are both accepted.
                                rule.RuleMethodInfo = methodInfoArray.FirstOrDefault(s => s.Name ==  rule.RuleValue.ToString());

                                if (rule.RuleMethodInfo == null)
                                    throw new Exception(string.Format("Não foi possível encontrar o método de validação '{0}' aplicado na propriedade '{2}' da classe '{3}'. Crie o método de validação conforme abaixo:\r\nprivate bool {0}({1} value, RuleArgs e)",
                                        rule.RuleValue.ToString(), rule.PropertyInfo.PropertyType.Name, rule.PropertyInfo.Name, rule.PropertyInfo.DeclaringType.FullName));

                                if (rule.RuleMethodInfo.ReturnType != typeof(Boolean))
                                    throw new Exception(string.Format("O método de validação '{0}' da classe '{1}' deve possuir retorno do tipo booleano", 
                                        rule.RuleMethodInfo.Name, rule.PropertyInfo.DeclaringType.FullName));

                                ParameterInfo[] parameters = rule.RuleMethodInfo.GetParameters();

                                // Taken together, the checks below accept either one parameter of
                                // type RuleArgs, or two parameters where the second is RuleArgs
                                // and the first is the property type or object. A method with no
                                // parameters fails here.
                                if (!parameters.Any(s => s.ParameterType == typeof(RuleArgs)))
                                    throw new Exception(string.Format("Falha no método de validação '{0}' da classe '{1}'. O método deve possuir um parâmetro do tipo RuleArgs",
                                        rule.RuleMethodInfo.Name, rule.PropertyInfo.DeclaringType.FullName));

                                if (parameters.Length > 2)
                                    throw new Exception(string.Format("Falha no método de validação '{0}' da classe '{1}'. O método não pode possuir mais de dois parâmetros.",
                                        rule.RuleMethodInfo.Name, rule.PropertyInfo.DeclaringType.FullName));

                                if (parameters.Length == 2 && parameters[1].ParameterType != typeof(RuleArgs))
                                    throw new Exception(string.Format("Falha no método de validação '{0}' da classe '{1}'. O segundo parâmetro deve ser do tipo RuleArgs",
                                        rule.RuleMethodInfo.Name, rule.PropertyInfo.DeclaringType.FullName));

                                if (parameters.Length == 2 && parameters[0].ParameterType != rule.PropertyInfo.PropertyType && parameters[0].ParameterType != typeof(object))
                                    throw new Exception(string.Format("Falha no método de validação '{0}' da classe '{1}'. O primeiro parâmetro deve possuir o mesmo tipo da propriedade vinculada",
                                        rule.RuleMethodInfo.Name, rule.PropertyInfo.DeclaringType.FullName));
                            }
                            else
                            {
                                // Built-in rules bind to the method named after the RuleType
                                // value, such as StringRequired for RuleType.StringRequired. First
                                // throws InvalidOperationException when no such method is visible.
                                rule.RuleMethodInfo = methodInfoArray.First(s => s.Name == rule.RuleType.ToString());
                            }

                            // The first rule of a property creates its list; later rules are
                            // appended to that same list.
                            var rules = validationRules.GetRulesForProperty(propertyInfo.Name);

                            if (rules != null)
                                rules.Add(rule);
                            else
                                validationRules.AddRuleForProperty(propertyInfo.Name, rule);
                        }
                    }

                    // Dependant names are collected for every property, whether or not it has
                    // validation rules.
                    List<string> dependantPropertyList = new List<string>();
                    GetDependantPropertiesForProperty(currentType, propertyInfo, dependantPropertyList);
                    
                    if (dependantPropertyList.Count > 0)
                    {
                        // A cycle that leads back to the property adds its own name, which is
                        // dropped so that no property lists itself. For example, A depends on B
                        // and B depends on A: the walk collects [B, A], and A ends with [B].
                        if (dependantPropertyList.Contains(propertyInfo.Name))
                            dependantPropertyList.Remove(propertyInfo.Name);

                        // Properties without dependants get no entry, so
                        // GetDependantPropertiesForProperty returns null for them.
                        validationRules.AddDependantPropertiesForProperty(propertyInfo.Name, dependantPropertyList);
                    }
                }

            }

            lock (_rulesForType)
            {
                try
                {
                    _rulesForType.Add(currentType, validationRules);
                }
                catch
                {
                    validationRules = _rulesForType[currentType];
                }
            }

            return validationRules;
        }

        /// <summary>
        /// Depth-first walk over DependantProperty attributes that appends each name reached from
        /// property. The list doubles as the visited set, so each name is added once and cycles
        /// end. If A names B and B names C, A gets [B, C]. A name that is not a public instance
        /// property of currentType throws.
        /// </summary>
        private static void GetDependantPropertiesForProperty(Type currentType, PropertyInfo property, List<string> dependantPropertyList)
        {
            object[] attributes = property.GetCustomAttributes(typeof(DependantPropertyAttribute), true);

            if (attributes != null)
            {
                foreach (object attribute in attributes) {
                    DependantPropertyAttribute dPropertyAttribute = (DependantPropertyAttribute)attribute;

                    if (!dependantPropertyList.Contains(dPropertyAttribute.DependantPropertyName)){
                        dependantPropertyList.Add(dPropertyAttribute.DependantPropertyName);

                        PropertyInfo dependantPropertyInfo = currentType.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(s => s.Name == dPropertyAttribute.DependantPropertyName);

                        if (dependantPropertyInfo == null)
                            throw new Exception(string.Format("O atributo DependantProperty aplicado a propriedade '{0}' da classe '{1}' faz referência a propriedade '{2}' que não foi encontrada.", property.Name, currentType.Name, dPropertyAttribute.DependantPropertyName));

                        GetDependantPropertiesForProperty(currentType, dependantPropertyInfo, dependantPropertyList);
                    }
                }
            }
        }
    }
}
