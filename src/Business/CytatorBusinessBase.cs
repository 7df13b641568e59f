#region Using

using System;
using System.Collections.Generic;
using TalberiaCoreSF;
using Talberia.Serialization;
using CoreLibrary.Connector;
using CoreLibrary.Connector.Core;
using CoreLibrary.Business.Core;

#endregion

namespace CoreLibrary.Business
{
    /// <summary>
    /// Classe base dos Business Model que pode ser utilizada quando a aplicação não implementa Csla .NET em seu projeto.
    /// Alguns métodos da classe CytatorDataPortal<T> estão presentes nesta classe para facilitar o acesso ao banco de dados.
    /// </summary>
    /// <typeparam name="T">Classe que herda de CytatorBusinessBase</typeparam>
    [Serializable]
    public abstract class CytatorBusinessBase<T> : CytatorBusinessBase where T : CytatorBusinessBase<T>
    {
        #region Common

        /// <summary>
        /// Retorna a partir da fábrica o conector definido para o objeto.
        /// </summary>         
        public static CytatorSqlConnector Connector
        {
            // Looked up by T on every access, so subclasses share nothing with the non-generic
            // base connector state.
            get { return ConnectorManager.Get<T>(); }
        }

        /// <summary>
        /// Usado para criar o objeto a partir do DataPortal_Create
        /// </summary>
        /// <param name="currentConnection">Uma CytatorSqlConnection pode ser definida para a operação de load e update</param>     
        protected static T CreateNew(CytatorSqlConnection currentConnection)
        {
            // The true argument allows a non-public parameterless constructor, so entities can
            // hide their constructor and force callers through New.
            var instanceCytatorBusinessBase = (T)Activator.CreateInstance(typeof(T), true);

            // set the instance connection if it is the same type
            instanceCytatorBusinessBase.CurrentConnection = currentConnection;

            // create
            instanceCytatorBusinessBase.MarkNew();
            // Runs after MarkNew so rules are checked against the fresh default values and IsValid
            // is correct before any save.
            instanceCytatorBusinessBase.CheckRules();
            // Runs last, so any logic keyed to creation sees a new object whose rules have already
            // been checked.
            instanceCytatorBusinessBase.MarkInstanceCreated();

            return instanceCytatorBusinessBase;
        }

        /// <summary>
        /// Cria um novo elemento prencidos com a clásula NewObject, e não o retonarno do banco, para isto use a função Get
        /// </summary>
        /// <param name="currentConnection">Conexão existente para várias entidades</param>        
        public static T New(CytatorSqlConnection currentConnection = null)
        {
            // Builds an in-memory object only; nothing is read from or written to the database.
            return CreateNew(currentConnection);
        }

        #endregion

        #region CytatorSqlSchema operations

        /// <summary>
        /// Busca um entidade no banco de dados através do valor da PK.
        /// </summary>
        /// <param name="pk">Valor da PK a ser consultada no banco da dados (Lembre-se que no caso uma PK composta, deve buscar o valor do array da PKCompostaKeyOrder)</param>        
        /// <param name="currentConnection">Conexão existente para reutilizar a conexão do banco da dados (útil para transações em múltiplas consultas)</param>
        public static T Get(object pk, CytatorSqlConnection currentConnection = null)
        {
            // For a composite key pk must follow the connector's key order; a missing row may come
            // back as null, which TryGet checks.
            return Connector.Get<T>(currentConnection, pk);
        }

        /// <summary>
        /// Deleta diretamente no banco uma entidade através do valor da PK.
        /// </summary>
        /// <param name="pk">Valor da PK a ser consultada no banco da dados (Lembre-se que no caso uma PK composta, deve buscar o valor do array da PKCompostaKeyOrder)</param>
        /// <param name="currentConnection">Conexão existente para reutilizar a conexão do banco da dados (útil para transações em múltiplas consultas)</param>
        public static int Delete(object pk, CytatorSqlConnection currentConnection = null)
        {
            // Deletes by key without loading the entity first; the return value is the affected
            // row count, 0 when no row matched.
            return Connector.Delete<T>(currentConnection, pk);
        }

        /// <summary>
        /// Comando de inserção do banco de dados.
        /// </summary>
        protected override int DataPortal_Insert()
        {
            // A shared connection keeps the insert inside the caller's transaction.
            if (CurrentConnection != null)
            {
                return Connector.Add(CurrentConnection, this);
            }
            else
            {
                // The insert may fail over to a later connection string; its index is recorded, as
                // loading does, so Update and DeleteSelf go to the same string.
                using (CytatorSqlConnection cn = Connector.CreateConnection())
                {
                    int result = Connector.Add(cn, this);
                    ConnectionStringIndex = cn.ConnectionStringIndex;
                    return result;
                }
            }
        }

        /// <summary>
        /// Comando de atualização do banco de dados.
        /// </summary>
        protected override int DataPortal_Update()
        {
            if (CurrentConnection != null)
            {
                return Connector.Update(CurrentConnection, this);
            }
            else
            {
                // Uses only the connection string at ConnectionStringIndex; an index outside
                // Connector.ConnectionStrings throws here.
                return Connector.Update(new ConnectionOptions { ConnectionStrings = new string[] { Connector.ConnectionStrings[ConnectionStringIndex] } }, this);
            }
        }

        /// <summary>
        /// Comando de exclusão dos dados do banco de dados.
        /// </summary>        
        protected override int DataPortal_DeleteSelf()
        {
            if (CurrentConnection != null)
            {
                return Connector.DeleteSelf(CurrentConnection, this);
            }
            else
            {
                // Same choice as Update: the caller's connection if set, otherwise a one-string
                // option built from ConnectionStringIndex.
                return Connector.DeleteSelf(new ConnectionOptions { ConnectionStrings = new string[] { Connector.ConnectionStrings[ConnectionStringIndex] } }, this);
            }
        }

        /// <summary>
        /// Recupera um objeto que esta em memória.
        /// </summary>        
        public T Clone()
        {
            // Makes a copy, not a lookup; the copy has no CurrentConnection.
            return ObjectCloner.Clone<T>(this);
        }

        /// <summary>
        /// Same identity rule as the read-only base: only a single Guid primary key gives an id;
        /// anything else gives null.
        /// </summary>
        protected virtual object GetIdValue()
        {
            CytatorSqlSchema schema = CytatorSqlSchema.GetSchema(this);

            // This SmartType can handle only one PK column with the Guid type.
            // If there are multiple PK columns or the type is not equal to Guid we just return null.
            if (schema.PrimaryKeyColumns.Count == 1 && typeof(Guid).IsAssignableFrom(schema.PrimaryKeyColumns[0].Property.PropertyType))
            {
                return CytatorSqlSchema.GetSchema(this).PrimaryKeyColumns[0].Property.GetValue(this, null);
            }

            return null;
        }

        /// <summary>
        /// Compares by Guid key only, so a new object and a loaded object with the same key are
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is T)
            {
                var id = GetIdValue();
                if (id == null)
                {
                    throw new ArgumentException(string.Format(Properties.Resources.GetIdValueInvalid, GetType().FullName, "Equals(object obj)"));
                }

                // Equality is decided by the key alone; the other properties are ignored.
                return id.Equals(((T)obj).GetIdValue());
            }
            else
                return false;
        }

        /// <summary>
        /// The hash changes if the key property changes; do not mutate the key while the object is
        /// held in a hashed collection.
        /// </summary>
        public override int GetHashCode()
        {
            var id = GetIdValue();
            if (id == null)
            {
                throw new ArgumentException(string.Format(Properties.Resources.GetIdValueInvalid, GetType().FullName, "GetHashCode()"));
            }

            return id.GetHashCode();
        }

        /// <summary>
        /// Throws for types without a single Guid key, which can surface in logging or UI binding.
        /// </summary>
        public override string ToString()
        {
            var id = GetIdValue();
            if (id == null)
            {
                throw new ArgumentException(string.Format(Properties.Resources.GetIdValueInvalid, GetType().FullName, "ToString()"));
            }

            return id.ToString();
        }

        #endregion

        #region AccessRuleInfo

        /// <summary>
        /// These checks are passed to AccessRuleInfo for T; none of the data methods here call them
        /// themselves.
        /// </summary>
        public static bool CanGet()
        {
            return AccessRuleInfo.CanGet<T>();
        }

        public static bool CanAdd()
        {
            return AccessRuleInfo.CanAdd<T>();
        }

        public static bool CanUpdate()
        {
            return AccessRuleInfo.CanUpdate<T>();
        }

        public static bool CanDelete()
        {
            return AccessRuleInfo.CanDelete<T>();
        }

        /// <summary>
        /// customRule is passed through as given; what it matches is decided by AccessRuleInfo.
        /// </summary>
        protected static bool CanDo(string customRule)
        {
            return AccessRuleInfo.CanDo<T>(customRule);
        }

        #endregion

        #region Mensagem FW

        /// <summary>
        /// Cria um novo elemento prencidos com a clásula NewObject, e não o retonarno do banco, para isto use a função Get
        /// </summary>        
        /// <param name="businessObject">Nova interface do objeto para uso futuro</param>
        /// <param name="currentConnection">Conexão existente para várias entidades</param>        
        public static Mensagem TryNew(out T businessObject, CytatorSqlConnection currentConnection = null)
        {

            // A new Mensagem with no arguments is the success result; the Try methods replace or
            // fill it only on error.
            Mensagem mensagem = new Mensagem();
            businessObject = null;

            try
            {
                businessObject = New(currentConnection);
            }
            catch (Exception ex)
            {
                // Creation errors, including constructor or rule failures, are reported as a
                // message and businessObject stays null.
                ExceptionHandlerBlock.CatchNewBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        /// <summary>
        /// Busca um entidade no banco de dados através do valor da PK.
        /// </summary>        
        /// <param name="businessObject">Nova interface do objeto para uso futuro</param>
        /// <param name="pk">Valor da PK a ser consultada no banco da dados (Lembre-se que no caso uma PK composta, deve buscar o valor do array da PKCompostaKeyOrder)</param>        
        /// <param name="verificarHasData">Verifica se deve forçar o retorno caso não seja encontrado nenhum registro</param>
        /// <param name="currentConnection">Conexão existente para reutilizar a conexão do banco da dados (útil para transações em múltiplas consultas)</param>
        public static Mensagem TryGet(object pk, out T businessObject, bool verificarHasData = true, CytatorSqlConnection currentConnection = null)
        {
            Mensagem mensagem = new Mensagem();
            businessObject = null;

            try
            {
                businessObject = Get(pk, currentConnection);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
                // Returns early so the not-found check below cannot overwrite the error message
                // from the handler.
                return mensagem;
            }

            // With verificarHasData false, a missing row gives a success message and a null
            // object, and the caller must check for null.
            if (verificarHasData)
            {
                if (businessObject == null)
                {
                    // A missing row becomes an error message naming the entity type, even though
                    // no exception occurred.
                    mensagem = new Mensagem(string.Format(MensagemErroSF.RegistroNaoEncontrado, typeof(T).Name));
                }
            }

            return mensagem;
        }

        /// <summary>
        /// Salva uma entidade, automaticamente será a chamada do Insert/Update ou InsertCond/UpdateCond
        /// </summary>        
        public Mensagem TrySave()
        {
            var returnRows = 0;
            // Delegates so both overloads share the same validation and error handling; the row
            // count is dropped.
            return TrySave(out returnRows);
        }

        /// <summary>
        /// Salva uma entidade, automaticamente será a chamada do Insert/Update ou InsertCond/UpdateCond
        /// </summary>        
        /// <param name="rowsAffected">Retorna a quantidade de registros editados</param>        
        public Mensagem TrySave(out int rowsAffected)
        {
            rowsAffected = 0;
            Mensagem mensagem = new Mensagem();

            try
            {
                // Validation runs before Save, so an invalid object is never inserted or updated and
                // the broken rules are put into the message.
                if (!IsDeleted && !this.IsValid)
                {
                    mensagem = new Mensagem(string.Format(MensagemErroSF.ObjetoNaoValido, this.BrokenRulesCollection.ToString()));

                    return mensagem;
                }

                // Save picks insert, update or delete from the object state; its return value is
                // the affected row count.
                rowsAffected = Save();
            }
            catch (Exception ex)
            {
               // rowsAffected stays 0 on failure, so a caller can read 0 together with an error
               // message.
               ExceptionHandlerBlock.CatchSaveBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        /// <summary>
        /// Salva uma entidade, automaticamente será a chamada do Insert/Update ou InsertCond/UpdateCond
        /// </summary>        
        /// <param name="businessObject">Interface atualizada do objeto com os erros definidos</param>        
        [Obsolete]
        public static Mensagem TrySave(ref T businessObject)
        {
            Mensagem mensagem = new Mensagem();

            try
            {
                #region Exceção

                if (businessObject == null)
                {
                    // Thrown only to be caught just below, so a null argument becomes a message
                    // carrying a stack trace rather than an exception.
                    throw new ArgumentNullException("businessObject");
                }

                #endregion
            }
            catch (Exception ex)
            {
                return new Mensagem(string.Format(MensagemDefeitoSF.ArgumentoNulo, ex.StackTrace));
            }

            // The ref argument is never reassigned, so the caller's reference is left as it was.
            return businessObject.TrySave();
        }
        /// <summary>
        /// Deleta diretamente no banco uma entidade através do valor da PK.
        /// </summary>
        /// <param name="pk">Valor da PK a ser consultada no banco da dados (Lembre-se que no caso uma PK composta, deve buscar o valor do array da PKCompostaKeyOrder)</param>
        /// <param name="currentConnection">Conexão existente para cancelar em uma mesma transação</param>
        public static Mensagem TryDelete(object pk, CytatorSqlConnection currentConnection = null)
        {
            int rowsAffected = 0;
            // Delegates to the counting overload; the number of deleted rows is dropped.
            return TryDelete(pk, out rowsAffected, currentConnection);
        }

        /// <summary>
        /// Deleta diretamente no banco uma entidade através do valor da PK.
        /// </summary>
        /// <param name="pk">Valor da PK a ser consultada no banco da dados (Lembre-se que no caso uma PK composta, deve buscar o valor do array da PKCompostaKeyOrder)</param>
        /// <param name="currentConnection">Conexão existente para cancelar em uma mesma transação</param>
        /// <param name="rowsAffected">Número de registro que sofreram a deleção</param>
        public static Mensagem TryDelete(object pk, out int rowsAffected, CytatorSqlConnection currentConnection = null)
        {
            rowsAffected = 0;
            Mensagem mensagem = new Mensagem();

            try
            {
                // No matching row is not an error: rowsAffected is 0 and the message reports
                // success.
                rowsAffected = Delete(pk, currentConnection);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchDeleteBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        /// <summary>
        /// Realiza uma busca SQL em que o resultado será um objeto que representa a entidade do banco de dados.
        /// </summary>
        /// <param name="cn">Conexão existente para realizar operações em uma mesma transação</param>  
        /// <param name="queryOptions">Opções para compor o SQL</param>
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>        
        public static List<T> Select(CytatorSqlConnection cn, QueryOptions queryOptions, string where, params object[] args)
        {
            // Passing cn runs the query inside the caller's connection or transaction.
            return Connector.Select<T>(cn, queryOptions, where, args);
        }

        /// <summary>
        /// Realiza uma busca SQL em que o resultado será um objeto que representa a entidade do banco de dados.
        /// </summary>
        /// <param name="queryOptions">Opções para compor o SQL</param>
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        /// <returns>Uma lista de objetos instanciados pelo resultado da consulta, preenchidos com valores do banco de dados</returns>        
        public static List<T> Select(QueryOptions queryOptions, string where, params object[] args)
        {
            return Connector.Select<T>(queryOptions, where, args);
        }

        /// <summary>
        /// Realiza uma busca SQL em que o resultado será um objeto que representa a entidade do banco de dados.
        /// </summary>
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        /// <returns>Uma lista de objetos instanciados pelo resultado da consulta, preenchidos com valores do banco de dados</returns>        
        public static List<T> Select(string where, params object[] args)
        {
            return Connector.Select<T>(where, args);
        }

        /// <summary>
        /// Retorna o valor simples da PK, no caso uma PK composta, é incluso um array de string, no índice 0 é o primeiro membro do array, no índice 1, o segundo, e assim por diante.
        /// </summary>
        /// <param name="cn">Conexão existente para realizar operações em uma mesma transação</param>        
        /// <param name="queryOptions">Opções para compor o SQL</param> 
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        /// <returns>Pode ser uma string ou um array de string como seu valor de PK</returns>
        public static object SelectPk(CytatorSqlConnection cn, QueryOptions queryOptions, string where, params object[] args)
        {
            return Connector.SelectPk<T>(cn, queryOptions, where, args);
        }

        /// <summary>
        /// Retorna o valor simples da PK, no caso uma PK composta, é incluso um array de string, no índice 0 é o primeiro membro do array, no índice 1, o segundo, e assim por diante.
        /// </summary>
        /// <param name="queryOptions">Opções para compor o SQL</param> 
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        /// <returns>Pode ser uma string ou um array de string como seu valor de PK</returns>
        public static object SelectPk(QueryOptions queryOptions, string where, params object[] args)
        {
            return Connector.SelectPk<T>(queryOptions, where, args);
        }

        /// <summary>
        /// Retorna o valor simples da PK, no caso uma PK composta, é incluso um array de string, no índice 0 é o primeiro membro do array, no índice 1, o segundo, e assim por diante.
        /// </summary>        
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        /// <returns>Pode ser uma string ou um array de string como seu valor de PK</returns>
        public static object SelectPk(string where, params object[] args)
        {
            return Connector.SelectPk<T>(where, args);
        }

        /// <summary>
        /// Retorna a contagem da consulta SQL.
        /// </summary>        
        /// <param name="cn">Conexão existente para realizar operações em uma mesma transação</param>        
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static int SelectCount(CytatorSqlConnection cn, string where, params object[] args)
        {
            return Connector.SelectCount<T>(cn, where, args);
        }

        /// <summary>
        /// Retorna a contagem da consulta SQL.
        /// </summary>        
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static int SelectCount(string where, params object[] args)
        {
            return Connector.SelectCount<T>(where, args);
        }

        #endregion

        #region TalberiaCoreSF.Mensagem FW

        /// <summary>
        /// Realiza uma busca SQL em que o resultado será um objeto que representa a entidade do banco de dados.
        /// </summary>
        /// <param name="businessList">Lista de objetos instanciados pelo resultado da consulta, preenchidos com valores do banco de dados</param>
        /// <param name="cn">Conexão existente para realizar operações em uma mesma transação</param>  
        /// <param name="queryOptions">Opções para compor o SQL</param>
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>        
        public static Mensagem TrySelect(out List<T> businessList, CytatorSqlConnection cn, QueryOptions queryOptions, string where, params object[] args)
        {
            // Unlike the read-only base, these Try wrappers leave error handling to the
            // connector's own Try methods.
            return Connector.TrySelect<T>(out businessList, cn, queryOptions, where, args);
        }

        /// <summary>
        /// Realiza uma busca SQL em que o resultado será um objeto que representa a entidade do banco de dados.
        /// </summary>
        /// <param name="businessList">Lista de objetos instanciados pelo resultado da consulta, preenchidos com valores do banco de dados</param>
        /// <param name="queryOptions">Opções para compor o SQL</param>
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelect(out List<T> businessList, QueryOptions queryOptions, string where, params object[] args)
        {
            return Connector.TrySelect<T>(out businessList, queryOptions, where, args);
        }

        /// <summary>
        /// Realiza uma busca SQL em que o resultado será um objeto que representa a entidade do banco de dados.
        /// </summary>
        /// <param name="businessList">Lista de objetos instanciados pelo resultado da consulta, preenchidos com valores do banco de dados</param>
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelect(out List<T> businessList, string where, params object[] args)
        {
            return Connector.TrySelect<T>(out businessList, where, args);
        }

        /// <summary>
        /// Retorna o valor simples da PK, no caso uma PK composta, é incluso um array de string, no índice 0 é o primeiro membro do array, no índice 1, o segundo, e assim por diante.
        /// </summary>     
        /// <param name="pk">Pode ser uma string ou um array de string como seu valor de PK</param>
        /// <param name="cn">Conexão existente para realizar operações em uma mesma transação</param>        
        /// <param name="queryOptions">Opções para compor o SQL</param>
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelectPk(out object pk, CytatorSqlConnection cn, QueryOptions queryOptions, string where, params object[] args)
        {
            return Connector.TrySelectPk<T>(out pk, cn, queryOptions, where, args);
        }

        /// <summary>
        /// Retorna o valor simples da PK, no caso uma PK composta, é incluso um array de string, no índice 0 é o primeiro membro do array, no índice 1, o segundo, e assim por diante.
        /// </summary>     
        /// <param name="pk">Pode ser uma string ou um array de string como seu valor de PK</param>
        /// <param name="queryOptions">Opções para compor o SQL</param>
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelectPk(out object pk, QueryOptions queryOptions, string where, params object[] args)
        {
            return Connector.TrySelectPk<T>(out pk, queryOptions, where, args);
        }

        /// <summary>
        /// Retorna o valor simples da PK, no caso uma PK composta, é incluso um array de string, no índice 0 é o primeiro membro do array, no índice 1, o segundo, e assim por diante.
        /// </summary>     
        /// <param name="pk">Pode ser uma string ou um array de string como seu valor de PK</param>        
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelectPk(out object pk, string where, params object[] args)
        {
            return Connector.TrySelectPk<T>(out pk, where, args);
        }

        /// <summary>
        /// Retorna a contagem da consulta SQL.
        /// </summary>        
        /// <param name="count">Contagem do número do resultado da consulta</param>        
        /// <param name="cn">Conexão existente para realizar operações em uma mesma transação</param>        
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelectCount(out int count, CytatorSqlConnection cn, string where, params object[] args)
        {
            return Connector.TrySelectCount<T>(out count, cn, where, args);
        }

        /// <summary>
        /// Retorna a contagem da consulta SQL.
        /// </summary>        
        /// <param name="count">Contagem do número do resultado da consulta</param>                
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelectCount(out int count, string where, params object[] args)
        {
            return Connector.TrySelectCount<T>(out count, where, args);
        }

        #endregion
    }
}
