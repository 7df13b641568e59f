using System;

namespace CoreLibrary
{
    /// <summary>
    /// Atributte que classifica classes definindo seu nome para para uso em verificações de acesso.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AccessRuleAttribute : Attribute
    {
        private string _name = string.Empty;

        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Stored as given. AccessRuleInfo.ObterPermissaoNome uses it instead of the class name.
        /// </summary>
        public AccessRuleAttribute(string name)
        {
            _name = name;
        }
    }
}
