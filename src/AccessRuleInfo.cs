using System;
using CoreLibrary.Connector;
using CoreLibrary.Connector.Core;
using Csla;

namespace CoreLibrary
{
    /// <summary>
    /// One profile's view, add, update, delete and execute rights for a single permission name. The
    /// setters are protected, so callers cannot change a loaded rule.
    /// </summary>
    public class AccessRuleInfo
    {
        private Guid _perfilId = Guid.Empty;
        private string _permissaoNome = string.Empty;
        private bool _visualizar;
        private bool _adicionar;
        private bool _alterar;
        private bool _excluir;
        private bool _executar;

        public Guid PerfilId
        {
            get { return _perfilId; }
            protected set { _perfilId = value; }
        }

        public string PermissaoNome
        {
            get { return _permissaoNome; }
            protected set { _permissaoNome = value; }
        }

        public bool Visualizar
        {
            get { return _visualizar; }
            protected set { _visualizar = value; }
        }

        public bool Adicionar
        {
            get { return _adicionar; }
            protected set { _adicionar = value; }
        }

        public bool Alterar
        {
            get { return _alterar; }
            protected set { _alterar = value; }
        }

        public bool Excluir
        {
            get { return _excluir; }
            protected set { _excluir = value; }
        }

        public bool Executar
        {
            get { return _executar; }
            protected set { _executar = value; }
        }

        /// <summary>
        /// Retorna as regras para o perfil do usuário logado e o nome de permissão indicado
        /// </summary>
        /// <param name="permissaoNome">Nome da permissão adicional</param>
        /// <returns>Instance da classe AccessRuleInfo onde contém as regras</returns>
        public static AccessRuleInfo GetRules(string permissaoNome)
        {
            // Uses the signed-in profile. Throws when there is no user, or the user is not
            // IAutenticacaoInfo.
            return GetRules(ObterPerfilId(), permissaoNome);
        }

        /// <summary>
        /// Retorna as regras para o perfil indicado e o nome de permissão indicado
        /// </summary>
        /// <param name="perfilId">Guid do perfil a pesquisar</param>
        /// <param name="permissaoNome">Nome da permissão adicional</param>
        /// <returns>Instance da classe AccessRuleInfo onde contém as regras</returns>
        public static AccessRuleInfo GetRules(Guid perfilId, string permissaoNome)
        {
            var filtro = new CytatorSqlSchemaParameterCollection();
            filtro.Add("PerfilId", perfilId);
            filtro.Add("PermissaoNome", permissaoNome);

            // The database is queried on every call; nothing is cached here. If the procedure
            // returns several rows, only the first is used.
            var lista = CoreDatabase.AccessRules.ProcedureQuery<AccessRuleInfo>("Acesso_PerfisPermissoes_Get", filtro);

            if (lista.Count > 0)
                return lista[0];

            // With no matching row, every right is false, so access is denied by default. The ids
            // are echoed back.
            return new AccessRuleInfo() { _perfilId = perfilId, _permissaoNome = permissaoNome };
        }

        /// <summary>
        /// Verifica se o usuário logado possui uma determinada autorização.
        /// </summary>
        /// <typeparam name="T">Classe de negócio para identificar a permissão.</typeparam>
        /// <param name="regraTipo">Tipo da Autorização</param>
        /// <param name="regraNome">Nome adicional da regra</param>
        public static bool GetRule<T>(RuleType regraTipo, string regraNome = "")
        {
            return GetRule(typeof(T), regraTipo, regraNome);
        }

        /// <summary>
        /// Verifica se o usuário logado possui uma determinada autorização.
        /// </summary>
        /// <param name="type">Classe de negócio para identificar a permissão.</param>
        /// <param name="regraTipo">Tipo da Autorização</param>
        /// <param name="regraNome">Nome adicional da regra</param>
        public static bool GetRule(Type type, RuleType regraTipo, string regraNome = "")
        {
            // The permission name comes from the class, and the rights are those of the signed-in
            // profile.
            string permissaoNome = ObterPermissaoNome(type, regraTipo, regraNome);
            return GetRule(regraTipo, permissaoNome);
        }

        /// <summary>
        /// Obtém o identificador do perfil de acesso logado.
        /// </summary>
        public static Guid ObterPerfilId()
        {
            if (ApplicationContext.User == null)
                throw new Exception("Usuário não autenticado.");

            if (!(ApplicationContext.User is IAutenticacaoInfo))
                throw new Exception("Csla.ApplicationContext.User não é do tipo IAutenticacaoInfo");

            return ((IAutenticacaoInfo)ApplicationContext.User).PerfilId;
        }

        /// <summary>
        /// Obtém o nome da permissão.
        /// A partir da classe de negócios indicada.
        /// </summary>
        /// <param name="type">Classe de negócios a ser indicada.</param>
        /// <param name="regraTipo">Tipo da Regra</param>
        /// <param name="regraNome">Nome adicional da regra</param>
        public static string ObterPermissaoNome(Type type, RuleType regraTipo, string regraNome = "")
        {
            // Defaults to the bare class name, without namespace. An AccessRuleAttribute on the
            // class or a base class (inherit is true) replaces it.
            string permissaoNome = type.Name;

            AccessRuleAttribute[] classeLista = (AccessRuleAttribute[])type.GetCustomAttributes(typeof(AccessRuleAttribute), true);

            if (classeLista != null && classeLista.Length > 0)
                permissaoNome = classeLista[0].Name;

            // Only Do appends regraNome. For example, "Pedido" with Do and "Faturar" gives
            // "Pedido.Faturar". Other rule types ignore regraNome.
            if (regraTipo == RuleType.Do && !string.IsNullOrEmpty(regraNome))
            {
                permissaoNome = string.Join(".", permissaoNome, regraNome);
            }

            return permissaoNome;
        }

        public static bool GetRule(RuleType regraTipo, string permissaoNome)
        {
            var perfilPermissao = GetRules(permissaoNome);

            switch (regraTipo)
            {
                case RuleType.Get:
                    return perfilPermissao.Visualizar;
                case RuleType.Add:
                    return perfilPermissao.Adicionar;
                case RuleType.Update:
                    return perfilPermissao.Alterar;
                case RuleType.Delete:
                    return perfilPermissao.Excluir;
                case RuleType.Do:
                    return perfilPermissao.Executar;
            }

            // Any RuleType value not listed above yields false.
            return false;
        }

        public static bool CanGet<T>()
        {
            return GetRule<T>(RuleType.Get);
        }

        public static bool CanAdd<T>()
        {
            return GetRule<T>(RuleType.Add);
        }

        public static bool CanUpdate<T>()
        {
            return GetRule<T>(RuleType.Update);
        }

        public static bool CanDelete<T>()
        {
            return GetRule<T>(RuleType.Delete);
        }

        /// <summary>
        /// An empty rule name checks Executar on the bare permission name.
        /// </summary>
        public static bool CanDo<T>(string rule)
        {
            return GetRule<T>(RuleType.Do, rule);
        }
    }
}
