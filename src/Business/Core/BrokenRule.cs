/*
 * Records one failed validation: the rule that failed and the message from its RuleArgs, copied
 * when the entry is created. Property name and rule type are read through from the rule on each
 * access, and ToString joins them with the rule value for diagnostics.
 */
using System;

using CoreLibrary.Business;

namespace CoreLibrary.Business.Core
{
    [Serializable]
    public class BrokenRule
    {
        private ValidationRule _rule;
        public ValidationRule Rule
        {
            get { return _rule; }
        }

        private string _description = string.Empty;
        public string Description
        {
            get
            {
                return _description;
            }
        }

        public string PropertyName
        {
            get { return _rule.PropertyName; }
        }

        public RuleType RuleType
        {
            get { return _rule.RuleType; }
        }

        public BrokenRule(ValidationRule rule, RuleArgs args)
        {
            _rule = rule;
            _description = args.Description;
        }

        public override string ToString()
        {
            return string.Format("[BrokenRule: PropertyName={0}, RuleType={1}, RuleValue={2}, Description={3}]",
                _rule.PropertyName, _rule.RuleType.ToString(), _rule.RuleValueString, this._description);
        }
    }
}
