/*
 * Stores, for one type, the validation rules of each property and the names of the properties that
 * depend on it, both keyed by property name. Lookups return the stored lists themselves, or null
 * when the name is absent. The Add methods throw on a name already present, so extra rules go into
 * the list returned by GetRulesForProperty.
 */
using System.Collections.Generic;

using CoreLibrary.Business;

namespace CoreLibrary.Business.Core
{
    public class ValidationRules
    {
        //PropertyName e ValidationRules
        private Dictionary<string, List<ValidationRule>> _rulesForProperty = new Dictionary<string, List<ValidationRule>>();
        private Dictionary<string, List<string>> _dependantPropertiesForProperty = new Dictionary<string, List<string>>();

        public Dictionary<string, List<ValidationRule>> GetRules()
        {
            return _rulesForProperty;
        }

        public List<ValidationRule> GetRulesForProperty(string propertyName)
        {
            if (_rulesForProperty.ContainsKey(propertyName))
               return _rulesForProperty[propertyName];
            
            return null;
        }

        public void  AddRuleForProperty(string propertyName, ValidationRule rule)
        {
            // Dictionary.Add throws ArgumentException if the property already has a list.
            _rulesForProperty.Add(propertyName, new List<ValidationRule>() { rule});
        }

        public List<string> GetDependantPropertiesForProperty(string propertyName)
        {
            if (_dependantPropertiesForProperty.ContainsKey(propertyName))
                return _dependantPropertiesForProperty[propertyName];

            return null;
        }

        public void AddDependantPropertiesForProperty(string propertyName, List<string> dependantPropertyList)
        {
            _dependantPropertiesForProperty.Add(propertyName, dependantPropertyList);
        }
    }
}
