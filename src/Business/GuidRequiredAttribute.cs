/*
 * Marks a property for the GuidRequired rule. ValidationRulesManager reads the exposed
 * ValidationRule and binds it to a method named GuidRequired; the optional argument sets the
 * rule's message.
 */
using System;

namespace CoreLibrary.Business
{
    [AttributeUsage(AttributeTargets.Property)]
    public class GuidRequiredAttribute : Attribute, IValidationRule
    {
        private ValidationRule _validationRule = new ValidationRule(RuleType.GuidRequired);
        public ValidationRule ValidationRule
        {
            get { return _validationRule; }
        }

        public GuidRequiredAttribute()
        {
        }

        public GuidRequiredAttribute(string description)
        {
            _validationRule.Description = description;
        }
    }
}
