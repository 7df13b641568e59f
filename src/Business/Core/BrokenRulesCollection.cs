/*
 * Holds the broken rules of an object as a BindingList that callers cannot edit, add to or remove
 * from. Only the internal Add and Remove change it, keeping at most one entry per rule, and
 * IsValid is true exactly when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;

using CoreLibrary.Business;

namespace CoreLibrary.Business.Core
{
    [Serializable]
    public class BrokenRulesCollection : BindingList<BrokenRule>
    {
        public bool IsValid
        {
            get
            {
                return (this.Count == 0);
            }
        }
        internal BrokenRulesCollection()
        {
            // Event raising is off while the Allow flags are set, so setup sends no list-reset
            // notifications; it is turned back on for later changes.
            this.RaiseListChangedEvents = false;
            this.AllowEdit = false;
            this.AllowRemove = false;
            this.AllowNew = false;
            this.RaiseListChangedEvents = true;
        }

        internal void Add(ValidationRule rule, RuleArgs args)
        {
            // Rules compare by Id, so adding a rule that is already present keeps the first entry
            // and its original description.
            if (this.Any(s => s.Rule.Equals(rule)))
                return;

            base.Add(new BrokenRule(rule, args));
        }

        internal void Remove(ValidationRule rule, RuleArgs args)
        {
            var brokenRule = this.FirstOrDefault(s => s.Rule.Equals(rule));

            if (brokenRule != null)
            {
                // BindingList refuses removals while AllowRemove is false, so removal is allowed
                // only around this call.
                this.AllowRemove = true;
                base.Remove(brokenRule);
                this.AllowRemove = false;
            }
        }

        internal BrokenRule GetFirstBrokenRule(string propertyName)
        {
            return this.FirstOrDefault(s => s.Rule.PropertyName == propertyName);            
        }

        public override string ToString()
        {
            List<BrokenRule> rules = this.OrderBy(s => s.Rule.PropertyName).ToList();
            StringBuilder message = new StringBuilder();

            foreach (BrokenRule brokenRule in rules)
            {
                message.AppendLine(brokenRule.Description);
            }

            return message.ToString();
        }
    }
}
