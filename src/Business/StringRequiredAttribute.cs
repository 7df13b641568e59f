/*
 * Marks a property for the StringRequired rule. ValidationRulesManager reads the exposed
 * ValidationRule and binds it to a method named StringRequired; the optional argument sets the
 * rule's message.
 */
using System;

namespace CoreLibrary.Business
{
    [AttributeUsage(AttributeTargets.Property)]
    public class StringRequiredAttribute : Attribute, IValidationRule
    {
        private ValidationRule _validationRule = new ValidationRule(RuleType.StringRequired);
        public ValidationRule ValidationRule
        {
            get { return _validationRule; }
        }

        public StringRequiredAttribute()
        {
        }

        public StringRequiredAttribute(string description)
        {
            _validationRule.Description = description;
        }
    }
}
