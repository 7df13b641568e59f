using CoreLibrary.Business.Core;
using System;

namespace CoreLibrary.Business
{
    /// <summary>
    /// The self-referencing constraint lets New and CreateNew return the concrete search type.
    /// </summary>
    public class CytatorSearchBase<T> : ValidationBase 
        where T : CytatorSearchBase<T>
    {
        protected static T CreateNew()
        {
            // Passing true to CreateInstance allows non-public parameterless constructors, so
            // subclasses can hide their constructor and still be built here.
            T search = (T)Activator.CreateInstance(typeof(T), true);
            // Rules are checked right after creation, so a new search object starts with its
            // broken rules already filled in.
            search.CheckRules();
            return search;
        }

        /// <summary>
        /// Cria novo objeto de busca com visibilidade pública.
        /// </summary>
        /// <returns>Retorna novo objeto de busca.</returns>
        public static T New()
        {
            return CreateNew();
        }
    }
}
