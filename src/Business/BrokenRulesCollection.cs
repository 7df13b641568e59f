using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace CoreLibrary.Business
{
    /// <summary>
    /// Chamada de regra quebrada.
    /// </summary>
    [Serializable]
    public class BrokenRule
    {
        /// <summary>
        /// Nome da propriedade.
        /// </summary>
        public string PropertyName { get; protected set; }

        /// <summary>
        /// Descrição do erro.
        /// </summary>
        public string ErrorMessage { get; protected set; }

        public BrokenRule(string propertyName, string errorMessage)
        {
            PropertyName = propertyName;
            ErrorMessage = errorMessage;
        }

        public override string ToString()
        {
            return string.Format("[BrokenRule: PropertyName={0}, ErrorMessage={1}]", PropertyName, ErrorMessage);
        }
    }

    /// <summary>
    /// Coleção de informação de determinadas regras quebradas.
    /// </summary>
    [Serializable]
    public class BrokenRulesCollection : BindingList<BrokenRule>
    {
        /// <summary>
        /// Indica se lista de regras é válida e não possui nenhum item registrado.
        /// </summary>
        /// <value>Retorna true caso lista de regras não possua nenhum item registrado.</value>
        public bool IsValid
        {
            get
            {
                return (Count == 0);
            }
        }
        
        /// <summary>
        /// Outside code can only read the list. Adding goes through the internal Add method, and
        /// removing goes through Remove(string), which turns AllowRemove on for a moment.
        /// </summary>
        internal BrokenRulesCollection()
        {
            // List-changed events are switched off while the flags are set, so binding clients
            // receive no change notifications during setup.
            RaiseListChangedEvents = false;
            AllowEdit = false;
            AllowRemove = false;
            AllowNew = false;
            RaiseListChangedEvents = true;
        }

        /// <summary>
        /// Adiciona uma regra danificada na zona de validação
        /// </summary>
        /// <param name="propertyName">Nome da propriedade da regra danificada</param>
        /// <param name="errorMessage">Descrição da regra danificada</param>
        internal void Add(string propertyName, string errorMessage)
        {
            Add(new BrokenRule(propertyName, errorMessage));
        }
        
        /// <summary>
        /// Remove todas as descrições de uma determinada propriedade de regra quebrada.
        /// </summary>
        /// <param name="propertyName">Nome da propriedade que deve ser removida as descrições da lista de regras quebradas.</param>
        internal void Remove(string propertyName)
        {
            // The matches are copied to a list before removal, so the collection is not changed
            // while it is being enumerated. A rule with a null PropertyName makes Equals throw.
            var cursor = this.Where(s => s.PropertyName.Equals(propertyName)).ToList();
            if (cursor != null && cursor.Count > 0)
            {
                // Permite remover item da lista
                AllowRemove = true;

                // Remove itens da propriedade
                foreach (var rule in cursor)
                {
                    // This uses the overload that takes a BrokenRule, not the string overload, so
                    // it does not recurse.
                    this.Remove(rule);
                }

                // Bloqueia remoção de itens da lista
                AllowRemove = false;
            }
        }

        /// <summary>
        /// Obtém primeira regra quebrada da propriedade.
        /// </summary>
        /// <param name="propertyName">Propriedade a ser obtida a regra quebrada.</param>
        /// <returns>Primeira regra quebrada da propriedade ou null, caso não exista erros registrados.</returns>
        internal BrokenRule GetFirstBrokenRule(string propertyName)
        {
            // Returns null when the property has no broken rule.
            return this.FirstOrDefault(s => s.PropertyName == propertyName);
        }

        /// <summary>
        /// Retorna descrição dos erros ordenados por nome da propriedade
        /// </summary>
        public override string ToString()
        {
            // Ordena por nome da propriedade
            List<BrokenRule> rules = this
                .OrderBy(s => s.PropertyName)
                .ToList();

            StringBuilder description = new StringBuilder();

            foreach(var rule in rules)
            {
                description.AppendLine(rule.ErrorMessage);
            }

            return description.ToString();
        }
    }
}
