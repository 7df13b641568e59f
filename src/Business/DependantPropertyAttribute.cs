using System;

namespace CoreLibrary.Business
{
    /// <summary>
    /// Atributo para propriedades que dependam umas das outras para validação.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class DependantPropertyAttribute : Attribute
    {
        /// <summary>
        /// Nome da propriedade indicando uma dependência para ser verificado na propriedade atual.
        /// </summary>
        public String DependantPropertyName { get { return _dependantPropertyName; } }
        /// <summary>
        /// Holds only the name of the other property. Nothing in this attribute reads that
        /// property.
        /// </summary>
        private String _dependantPropertyName = string.Empty;

        /// <summary>
        /// Declara uma propriedade para ser indicada na verificação da propriedade atual.
        /// </summary>
        /// <param name="dependantPropertyName">Nome da propriedade dependente.</param>
        public DependantPropertyAttribute(string dependantPropertyName)
        {
            _dependantPropertyName = dependantPropertyName;
        }
    }
}
