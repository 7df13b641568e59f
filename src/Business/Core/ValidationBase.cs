/*
 * Tracks validation failures for a business object by combining rules registered for its type in
 * ValidationRulesManager with optional per-instance rules, evaluating each against the current
 * property value and storing failures in BrokenRulesCollection. CheckRules runs a full pass over
 * every property that has rules. CheckBrokenRules re-checks a single property and, one level deep,
 * the properties registered as dependent on it. OnPropertyChange triggers validation: the first
 * change runs a full pass because CheckRulesPending starts true, and later changes re-check only
 * the changed property. IDataErrorInfo exposes the stored failures to data binding.
 */
using CoreLibrary.Connector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Csla;
using System.Reflection;
using System.ComponentModel.DataAnnotations;

namespace CoreLibrary.Business.Core
{
    [Serializable]
    public class ValidationBase : UndoableBase, IDataErrorInfo
    {

        #region Properties
        
        /// <summary>
        /// Reads only the stored failures, so it reflects the last CheckRules or property change
        /// rather than the current values.
        /// </summary>
        [Ignore]
        public bool IsValid { get { return BrokenRulesCollection.IsValid; } }

        /// <summary>
        /// Indica se as regras estão pendentes
        /// </summary>
        [Ignore]
        [Browsable(false)]
        protected bool CheckRulesPending { get; set; } = true;

        /// <summary>
        /// Classe responsável por gerenciar as violações de regras
        /// </summary>
        [Ignore]
        public Business.BrokenRulesCollection BrokenRulesCollection { get; } = new Business.BrokenRulesCollection();

        /// <summary>
        /// Regras que representam todas as instâncias dessa classe
        /// </summary>
        [Ignore]
        [Browsable(false)]
        protected Dictionary<string, PropertyRules> ValidationInstanceRules { get; set; } = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Nothing is validated here, so IsValid stays true until the first property change or an
        /// explicit CheckRules call.
        /// </summary>
        protected ValidationBase() { }

        #endregion

        #region Public Methods

        /// <summary>
        /// Checa todas as regras
        /// </summary>
        public void CheckRules()
        {
            // Clearing everything first also drops failures for properties that no longer have any
            // rules, which the per-property removal in CheckBrokenRules would not reach.
            BrokenRulesCollection.Clear();

            Dictionary<string, PropertyRules> validationRules = Business.ValidationRulesManager.GetProperties(this.GetType());

            // The set merges type and instance rule keys, so a property that has both is checked
            // once.
            HashSet<string> propertiesToCheck = new HashSet<string>();
            foreach (string propertyName in validationRules.Keys)
            {
                propertiesToCheck.Add(propertyName);
            }

            if (ValidationInstanceRules != null)
            {
                foreach (string propertyName in ValidationInstanceRules.Keys)
                {
                    propertiesToCheck.Add(propertyName);
                }
            }

            foreach (string propertyName in propertiesToCheck)
            {
                // Dependants are not followed because every property with rules is already being
                // checked in this loop.
                CheckBrokenRules(propertyName, false);
            }

            // The flag is cleared before the notification, so a property change that leads back
            // into OnPropertyChange takes the single-property path instead of starting another
            // full pass.
            CheckRulesPending = false;

            OnUnknownPropertyChanged();
        }

        /// <summary>
        /// Checa as regras para uma propriedade específica
        /// </summary>
        /// <param name="propertyName">Propriedade a ser verificada</param>
        /// <param name="validateDependant">Indica se as propriedades dependentes também devem ser verificadas (evita recursividade <see cref="ValidationInstanceRules"/>)</param>
        protected void CheckBrokenRules(string propertyName, bool validateDependant = true)
        {

            // Limpa todas as violações deste campo
            BrokenRulesCollection.Remove(propertyName);

            List<PropertyRules> rulesToCheck = new List<PropertyRules>();
            // Stays null when validateDependant is false, and every later use checks the flag
            // first.
            List<string> dependantProperties = null;
            if(validateDependant)
            {
                dependantProperties = new List<string>();
            }

            // Verifica regras da classe base (classe que é filha deste objeto)
            PropertyRules rules = Business.ValidationRulesManager.GetRulesForProperty(GetType(), propertyName);

            if (rules != null)
            {
                if (rules.HasValidationRules)
                {
                    rulesToCheck.Add(rules);
                }

                if(validateDependant && rules.DependantProperties != null)
                {
                    dependantProperties.AddRange(rules.DependantProperties);
                }
            }


            // Verifica regras da instância
            if (ValidationInstanceRules != null && ValidationInstanceRules.ContainsKey(propertyName))
            {
                // Instance rules are checked in addition to the type's rules, not instead of them;
                // a null entry is skipped.
                rules = ValidationInstanceRules[propertyName];

                if (rules != null)
                {
                    if (rules.HasValidationRules)
                    {
                        rulesToCheck.Add(rules);
                    }

                    if (validateDependant && rules.DependantProperties != null)
                    {
                        dependantProperties.AddRange(rules.DependantProperties);
                    }
                }
            }

            // Valida todas as regras do campo
            foreach (PropertyRules rule in rulesToCheck)
            {
                List<ValidationResult> results = CheckRules(rule);

                if (results != null)
                {
                    foreach (ValidationResult result in results)
                    {
                        // Failures are keyed by the rule's own property name rather than the
                        // propertyName argument.
                        BrokenRulesCollection.Add(rule.PropertyInfo.Name, result.ErrorMessage);
                    }
                }
            }

            // Checa propriedades dependentes, porém sem validar as suas próprias dependentes!
            if (validateDependant)
            {
                // Distinct stops a dependant listed by both rule sets from being checked twice.
                // Passing false limits the cascade to one level: if A lists B and B lists C,
                // changing A re-checks B but not C.
                foreach (string dependantProperty in dependantProperties.Distinct())
                {
                    CheckBrokenRules(dependantProperty, false);
                }
            }
        }

        /// <summary>
        /// Valida as regras da proeprdade do objeto
        /// </summary>
        /// <param name="propertyRules">Regras que serão validadas</param>
        /// <returns>Resultado da validação</returns>
        protected virtual List<ValidationResult> CheckRules(PropertyRules propertyRules)
        {
            List<ValidationResult> results = new List<ValidationResult>();
            // MemberName is set so that attributes can read the validated property's name from the
            // context.
            ValidationContext context = new ValidationContext(this, null, null);
            context.MemberName = propertyRules.PropertyInfo.Name;

            // Pega o valor da propriedade para realizar a checagem
            object value = propertyRules.PropertyInfo.GetValue(this, null);


            foreach (var validation in propertyRules.ValidationRules)
            {
                // Returns null when the value passes, so only failures are collected.
                ValidationResult ruleResult = validation.GetValidationResult(value, context);

                if (ruleResult != null)
                {
                    results.Add(ruleResult);
                }
            }

            // Always returns a list, possibly empty; the caller still checks for null because
            // overrides may return one.
            return results;
        }

        #endregion

        #region IDataErrorInfo

        string IDataErrorInfo.Error
        {
            // Empty when valid; otherwise the whole collection's text.
            get { return (IsValid) ? string.Empty : BrokenRulesCollection.ToString(); }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                // Yields only the first failure for the column, or an empty string when the object
                // is valid or that column has none.
                var result = string.Empty;
                if (!IsValid)
                {
                    var brokenRule = BrokenRulesCollection.GetFirstBrokenRule(columnName);
                    if (brokenRule != null) result = brokenRule.ErrorMessage;
                }
                return result;
            }
        }

        #endregion

        internal override void OnPropertyChange(string propertyName)
        {
            if(CheckRulesPending)
            {
                CheckRules();
            }
            else
            {
                CheckBrokenRules(propertyName);
            }
           

            // The base notification runs after validation, so anything it triggers sees the
            // updated BrokenRulesCollection.
            base.OnPropertyChange(propertyName);
        }


    }
}
