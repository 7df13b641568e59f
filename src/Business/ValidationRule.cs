/*
 * Describes one validation rule: its type, an optional value such as a custom method name, and its
 * message. It also holds the property and method it is bound to, which ValidationRulesManager
 * fills in later. Identity rests only on an Id drawn when the object is created, so Equals and
 * GetHashCode ignore every other field, and two rules with equal settings stay distinct.
 */
using System;
using System.Reflection;

namespace CoreLibrary.Business
{
    [Serializable]
    public class ValidationRule
    {
        /// <summary>
        /// Guid.NewGuid gives each instance its own Id, which BrokenRulesCollection uses to find
        /// and remove the entry for a rule.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        public Guid Id
        {
            get { return _id; }
        }

        private string _propertyName = string.Empty;
        public string PropertyName
        {
            get { return _propertyName; }
            set { _propertyName = value; }
        }

        private string _description = string.Empty;
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        private RuleType _ruleType;
        public RuleType RuleType
        {
            get { return _ruleType; }
            set { _ruleType = value; }
        }

        private object _ruleValue;
        public object RuleValue
        {
            get { return _ruleValue; }
            set { _ruleValue = value; }
        }

        public string RuleValueString
        {
            get
            {
                // Null maps to an empty string; any other value uses its own ToString.
                if (_ruleValue == null)
                    return string.Empty;
                else
                    return _ruleValue.ToString();
            }
        }

        private PropertyInfo _propertyInfo;
        public PropertyInfo PropertyInfo
        {
            get { return _propertyInfo; }
            set { _propertyInfo = value; }
        }

        private MethodInfo _ruleMethodInfo;
        public MethodInfo RuleMethodInfo
        {
            get { return _ruleMethodInfo; }
            set { _ruleMethodInfo = value; }
        }

        public ValidationRule(RuleType ruleType)
        {
            _ruleType = ruleType;
        }

        public override string ToString()
        {
            return string.Format("[ValidationRule: PropertyName={0}, RuleType={1}, RuleValue={2}]",
                this.PropertyName, this.RuleType.ToString(), this.RuleValueString, this.Description);
        }

        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Both the exact runtime type and the Id must match. A serialized and restored copy of
            // a rule keeps its Id, so it equals the original.
            if (!(this.GetType().Equals(obj.GetType())))
            {
                return false;
            }

            ValidationRule rule = (ValidationRule)obj;

            return _id.Equals(rule._id);
        }
    }
}
