using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
namespace CoreLibrary
{
    /// <summary>
    /// Implementação de classe dinâmica que evita estar autenticando chave de forma externa.
    /// 
    /// <example>
    /// //Exemplo de uso:
    /// dynamic d = new Dynamic();
    /// d.Foo = "foo";
    /// d.Bar = "bar";
    /// // Can still be accessed via indexer, exactly like expando object
    /// d["Foo"] = "foo";
    /// d["Bar"] = "bar";
    /// string foostring = d.Foo;
    /// </example>
    /// </summary>
    [Serializable]
    public class Dynamic : DynamicObject
    {
        /// <summary>
        /// Propriedades dinâmicas
        /// </summary>
        public readonly IDictionary<string, object> Properties = new Dictionary<string, object>();
        /// <summary>
        /// Names are case-sensitive. A missing member returns false, so dynamic access fails at
        /// binding, while the string indexer throws KeyNotFoundException instead.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            string name = binder.Name;

            return Properties.TryGetValue(name, out result);
        }

        /// <summary>
        /// Always succeeds and overwrites any existing value.
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            string name = binder.Name;

            Properties[name] = value;

            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return Properties.Keys;
        }

        /// <summary>
        /// Returns false when the member is absent.
        /// </summary>
        public override bool TryDeleteMember(DeleteMemberBinder binder)
        {
            return Properties.Remove(binder.Name);
        }

        public object this[string key]
        {
            get { return Properties[key]; }
            set { Properties[key] = value; }
        }

        public bool ContainsKey(string key)
        {
            return Properties.ContainsKey(key);
        }

        /// <summary>
        /// Position follows Dictionary enumeration order, which is not guaranteed to match
        /// insertion order once entries are removed. Each access walks the entries, and an index
        /// out of range throws.
        /// </summary>
        public object this[int index]
        {
            get { return Properties.ElementAt(index).Value; }
            set { Properties[Properties.ElementAt(index).Key] = value; }
        }
    }
}
