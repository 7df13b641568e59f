/*
 * Looks up five permission flags for a profile and a permission name: view, add, change, delete
 * and run. It runs the stored procedure Acesso_PerfisPermissoes_Get on the
 * AccessRulesConnectionString connections and wraps the result in a read-only object. GetRules
 * builds the parameter lists, runs the procedure once and copies the output values into the new
 * object's fields. The generic Permite* helpers take the profile of the current CSLA user and use
 * the type name of T as the permission name. Nothing is cached here, so each check runs the
 * procedure again.
 */
using System;
using System.Collections.Generic;

using CoreLibrary.Connector;
using CoreLibrary.Connector.Core;

namespace CoreLibrary
{
    /// <summary>
    /// Only GetRules fills the fields. An object made with the default constructor keeps an empty
    /// Guid, an empty string and false for every flag.
    /// </summary>
    public class AccessRules
    {
        private Guid _perfilId = Guid.Empty;
        public Guid PerfilId
        {
            get { return _perfilId; }
        }

        private string _permissaoNome = string.Empty;
        public string PermissaoNome
        {
            get { return _permissaoNome; }
        }

        private bool _visualizar;
        public bool Visualizar
        {
            get { return _visualizar; }
        }

        private bool _adicionar;
        public bool Adicionar
        {
            get { return _adicionar; }
        }

        private bool _alterar;
        public bool Alterar
        {
            get { return _alterar; }
        }

        private bool _excluir;
        public bool Excluir
        {
            get { return _excluir; }
        }

        private bool _executar;
        public bool Executar
        {
            get { return _executar; }
        }

        public static AccessRules GetRules(Guid perfilId, string permissaoNome)
        {
            // Profile and name are stored before the parameters are built, because the input
            // parameters read the properties rather than the arguments.
            AccessRules result = new AccessRules();
            result._perfilId = perfilId;
            result._permissaoNome = permissaoNome;

            List<CytatorSqlSchemaParameter> lParametersInput =
                new List<CytatorSqlSchemaParameter>()
                { 
                    new CytatorSqlSchemaParameter("PerfilId",result.PerfilId),
                    new CytatorSqlSchemaParameter("PermissaoNome",result.PermissaoNome)
                };

            // Each flag parameter starts with the object's current value, false at this point. The
            // same instance goes into both the input list and the output list, so whatever the
            // call leaves in it can be read back afterwards.
            CytatorSqlSchemaParameter spVisualizar = new CytatorSqlSchemaParameter("Visualizar", result.Visualizar);
            CytatorSqlSchemaParameter spAdicionar = new CytatorSqlSchemaParameter("Adicionar", result.Adicionar);
            CytatorSqlSchemaParameter spAlterar = new CytatorSqlSchemaParameter("Alterar", result.Alterar);
            CytatorSqlSchemaParameter spExcluir = new CytatorSqlSchemaParameter("Excluir", result.Excluir);
            CytatorSqlSchemaParameter spExecutar = new CytatorSqlSchemaParameter("Executar", result.Executar);

            lParametersInput.Add(spVisualizar);
            lParametersInput.Add(spAdicionar);
            lParametersInput.Add(spAlterar);
            lParametersInput.Add(spExcluir);
            lParametersInput.Add(spExecutar);

            List<CytatorSqlSchemaParameter> lParameterOutput = new List<CytatorSqlSchemaParameter>()
            {
                spVisualizar,
                spAdicionar,
                spAlterar,
                spExcluir,
                spExecutar
            };

            // Database.AccessRulesConnections throws when no AccessRulesConnectionString setting
            // exists, so a missing setting fails here before any flag is read.
            CytatorSqlConnector.ProcedureExecute(Database.AccessRulesConnections, "Acesso_PerfisPermissoes_Get", lParametersInput, lParameterOutput);

            // The unboxing casts need each output to hold a bool. A null or any other type throws,
            // and no AccessRules object is returned.
            result._visualizar = (bool)spVisualizar.Value;
            result._adicionar = (bool)spAdicionar.Value;
            result._alterar = (bool)spAlterar.Value;
            result._excluir = (bool)spExcluir.Value;
            result._executar = (bool)spExecutar.Value;

            return result;
        }

        /// <summary>
        /// Returns false without a query when there is no current user. Otherwise the user must
        /// implement IAutenticacaoInfo or the cast throws InvalidCastException. The permission name
        /// is typeof(T).Name, the simple name without namespace, so same-named types in different
        /// namespaces share one permission.
        /// </summary>
        public static bool PermiteVisualizar<T>()
        {
            if (Csla.ApplicationContext.User == null)
                return false;

            string className = typeof(T).Name;

            AccessRules rules = AccessRules.GetRules(((IAutenticacaoInfo)Csla.ApplicationContext.User).PerfilId, className);

            return rules.Visualizar;
        }

        public static bool PermiteAdicionar<T>()
        {
            if (Csla.ApplicationContext.User == null)
                return false;

            string className = typeof(T).Name;

            AccessRules rules = AccessRules.GetRules(((IAutenticacaoInfo)Csla.ApplicationContext.User).PerfilId, className);

            return rules.Adicionar;
        }

        public static bool PermiteAlterar<T>()
        {
            if (Csla.ApplicationContext.User == null)
                return false;

            string className = typeof(T).Name;

            AccessRules rules = AccessRules.GetRules(((IAutenticacaoInfo)Csla.ApplicationContext.User).PerfilId, className);

            return rules.Alterar;
        }

        public static bool PermiteExcluir<T>()
        {
            if (Csla.ApplicationContext.User == null)
                return false;

            string className = typeof(T).Name;

            AccessRules rules = AccessRules.GetRules(((IAutenticacaoInfo)Csla.ApplicationContext.User).PerfilId, className);

            return rules.Excluir;
        }

        /// <summary>
        /// The permission name joins the type name and regra with a dot. For T named Order and
        /// regra "Approve", the lookup uses "Order.Approve", and only its Executar flag is
        /// returned.
        /// </summary>
        public static bool PermiteExecutar<T>(string regra)
        {
            if (Csla.ApplicationContext.User == null)
                return false;

            string className = typeof(T).Name;

            AccessRules rules = AccessRules.GetRules(((IAutenticacaoInfo)Csla.ApplicationContext.User).PerfilId, String.Format("{0}.{1}", className, regra));

            return rules.Executar;
        }
    }
}
