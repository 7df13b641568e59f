#region Using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Csla;
using Talberia;
using TalberiaCoreSF;
using CoreLibrary.Connector;
using CoreLibrary.Connector.Core;
using CoreLibrary.Properties;
using System.Runtime.CompilerServices;

#endregion

namespace CoreLibrary.Business
{
    /// <summary>
    /// Classe base dos Business Model que pode ser utilizada quando a aplicação não implementa Csla .NET em seu projeto.
    /// Alguns métodos da classe CytatorDataPortal<T> estão presentes nesta classe para facilitar o acesso ao banco de dados.
    /// </summary>
    /// <typeparam name="T">Classe que herda de CytatorReadOnlyBase</typeparam>
    public abstract class CytatorReadOnlyBase<T> : ISqlConnection where T : CytatorReadOnlyBase<T>
    {
        #region Common

        /// <summary>
        /// Retorna o conector definido para o objeto.
        /// </summary> 
        public abstract CytatorSqlConnector GetConnector();

        /// <summary>
        /// Retorna a partir da fábrica o conector definido para o objeto.
        /// </summary>         
        public static CytatorSqlConnector Connector
        {
            // Resolved on every access rather than cached, so each static call uses whatever
            // connector the manager holds for T at that moment.
            get { return ConnectorManager.Get<T>(); }
        }

        /// <summary>
        /// Uma CytatorSqlConnection pode ser definida para a operação de load e update.
        /// </summary>    
        [Ignore, Browsable(false)]
        public CytatorSqlConnection CurrentConnection { get; set; }

        /// <summary>
        /// Gets/sets the index of the connection string used when
        /// connecting to the database.
        /// </summary>
        [Ignore, Browsable(false)]
        public int ConnectionStringIndex { get; set; }

        /// <summary>
        /// Returns the key only when the schema has exactly one primary key column and its type is
        /// assignable to Guid; composite or non-Guid keys give null, and Equals, GetHashCode and
        /// ToString then throw.
        /// </summary>
        protected virtual object GetIdValue()
        {
            CytatorSqlSchema schema = CytatorSqlSchema.GetSchema(this);

            // This SmartType can handle only one PK column with the Guid type.
            // If there are multiple PK columns or the type is not equal to Guid we just return null.
            if (schema.PrimaryKeyColumns.Count == 1 && typeof(Guid).IsAssignableFrom(schema.PrimaryKeyColumns[0].Property.PropertyType))
            {
                // The schema is fetched a second time here; the result is the same one checked
                // above.
                return CytatorSqlSchema.GetSchema(this).PrimaryKeyColumns[0].Property.GetValue(this, null);
            }

            // Null is the signal to the overrides below that this entity has no usable identity.
            return null;
        }

        /// <summary>
        /// Identity equality: two instances of T are equal when their Guid keys are equal, whatever
        /// their other field values.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Any object that is not a T, null included, is unequal without calling GetIdValue, so
            // comparing against another type never throws.
            if (obj is T)
            {
                var id = GetIdValue();
                if (id == null)
                {
                    // Throws instead of falling back to reference equality, so a type without a
                    // single Guid key cannot be compared by accident.
                    throw new ArgumentException(string.Format(Resources.GetIdValueInvalid, GetType().FullName, "Equals(object obj)"));
                }

                // The other object's id may be null; Equals on a non-null Guid then returns false
                // rather than throwing.
                return id.Equals(((T)obj).GetIdValue());
            }
            else
                return false;
        }

        /// <summary>
        /// The hash comes from the key, so it matches Equals; changing the key while the object
        /// sits in a dictionary or hash set leaves it in the wrong bucket.
        /// </summary>
        public override int GetHashCode()
        {
            var id = GetIdValue();
            if (id == null)
            {
                // An entity without a single Guid key cannot be used as a dictionary key or set
                // member; the call throws.
                throw new ArgumentException(string.Format(Resources.GetIdValueInvalid, GetType().FullName, "GetHashCode()"));
            }

            return id.GetHashCode();
        }

        /// <summary>
        /// Shows the key, which is also what data binding and debugger displays will show; it
        /// throws for types without a single Guid key.
        /// </summary>
        public override string ToString()
        {
            var id = GetIdValue();
            if (id == null)
            {
                throw new ArgumentException(string.Format(Resources.GetIdValueInvalid, GetType().FullName, "ToString()"));
            }

            return id.ToString();
        }

        /// <summary>
        /// Set value to the field of the Csla type SmartDate. 
        /// </summary>
        /// <param name="value">String day</param>
        /// <param name="field">Field Csla SmartDate</param> 
        protected virtual bool SetValue(string value, ref SmartDate field, [CallerMemberName] string propertyName = "")
        {
            // A null is turned into an empty string before it reaches SmartDate.Text.
            if (value == null)
            {
                value = string.Empty;
            }

            field.Text = value;

            // All SetValue overloads return false whatever they store, so a caller cannot use the
            // result to tell whether the value changed.
            return false;
        }

        /// <summary>
        /// Set value to the field of the Csla type SmartDate. 
        /// </summary>
        /// <param name="value">Nullable DateTime day</param>
        /// <param name="field">Field Csla SmartDate</param>        
        protected virtual bool SetValue(DateTime? value, ref SmartDate field, [CallerMemberName] string propertyName = "")
        {
            // A null here clears the SmartDate through DateNullable.
            field.DateNullable = value;

            return false;
        }

        /// <summary>
        /// Set value to the field of the Csla type SmartDate. 
        /// </summary>
        /// <param name="value">DateTime day</param>
        /// <param name="field">Field Csla SmartDate</param>        
        protected virtual bool SetValue(DateTime value, ref SmartDate field, [CallerMemberName] string propertyName = "")
        {
            field.Date = value;          

            return false;
        }

        /// <summary>
        /// Set value to the field of the Enum type that is stored as CHAR(1) in database.
        /// </summary>        
        protected virtual bool SetValue<V>(string key, ref V field, [CallerMemberName] string propertyName = "") where V : System.Enum
        {
            // A null key leaves the field as it was rather than resetting it to the enum's
            // default.
            if (key == null)
            {
                return false;
            }

            // The string key is turned into V by GetEnum and then stored through the generic
            // overload below.
            return SetValue(key.GetEnum<V>(), ref field, propertyName);
        }

        /// <summary>
        /// Set value to the field of the Enum type that is stored as Int in database.
        /// </summary>        
        protected virtual bool SetValue<V>(V value, ref V field, [CallerMemberName] string propertyName = "")
        {
            // Plain assignment with no equality check and no change notification; propertyName is
            // accepted but not used.
            field = value;
            return false;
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
            // A null connection lets the connector choose its own; pass one to stay inside an
            // existing transaction.
            return Connector.Get<T>(currentConnection, pk);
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
            // The where text and args go straight to the connector; use args for values rather
            // than pasting them into the where text.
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
        /// <param name="queryOptions">Opções para compor o SQL</param> 
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        /// <returns>Pode ser uma string ou um array de string como seu valor de PK</returns>
        public static object SelectPk(QueryOptions queryOptions, string where, params object[] args)
        {
            // For a composite key the result is an array ordered like the key columns, so callers
            // must check its runtime type.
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
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static int SelectCount(string where, params object[] args)
        {
            // Counts only; no entity objects are built.
            return Connector.SelectCount<T>(where, args);
        }

        #endregion

        #region TalberiaCoreSF.Mensagem FW

        /// <summary>
        /// Realiza uma busca SQL em que o resultado será um objeto que representa a entidade do banco de dados.
        /// </summary>
        /// <param name="businessList">Lista de objetos instanciados pelo resultado da consulta, preenchidos com valores do banco de dados</param>
        /// <param name="queryOptions">Opções para compor o SQL</param>
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelect(out List<T> businessList, QueryOptions queryOptions, string where, params object[] args)
        {
            // Cleared first so the out value is null when the query throws, and the caller must
            // check the message before using the list.
            businessList = null;
            var mensagem = new Mensagem();

            try
            {
                businessList = Connector.Select<T>(queryOptions, where, args);
            }
            catch (Exception ex)
            {
                // The exception is turned into a message and not rethrown; an empty message means
                // success.
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        /// <summary>
        /// Realiza uma busca SQL em que o resultado será um objeto que representa a entidade do banco de dados.
        /// </summary>
        /// <param name="businessList">Lista de objetos instanciados pelo resultado da consulta, preenchidos com valores do banco de dados</param>
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelect(out List<T> businessList, string where, params object[] args)
        {
            businessList = null;
            var mensagem = new Mensagem();

            try
            {
                businessList = Connector.Select<T>(where, args);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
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
            // Stays null on failure, so a null pk alone does not tell "not found" from "error";
            // check the message.
            pk = null;
            var mensagem = new Mensagem();

            try
            {
                pk = Connector.SelectPk<T>(queryOptions, where, args);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        /// <summary>
        /// Retorna o valor simples da PK, no caso uma PK composta, é incluso um array de string, no índice 0 é o primeiro membro do array, no índice 1, o segundo, e assim por diante.
        /// </summary>     
        /// <param name="pk">Pode ser uma string ou um array de string como seu valor de PK</param>        
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelectPk(out object pk, string where, params object[] args)
        {
            pk = null;
            var mensagem = new Mensagem();

            try
            {
                pk = Connector.SelectPk<T>(where, args);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        /// <summary>
        /// Retorna a contagem da consulta SQL.
        /// </summary>        
        /// <param name="count">Contagem do número do resultado da consulta</param>                
        /// <param name="where">A cláusula a ser utilizada (antes do WHERE, escrever "*")</param>
        /// <param name="args">Os argumentos utilizados pela cláusula</param>
        public static Mensagem TrySelectCount(out int count, string where, params object[] args)
        {
            // Stays 0 on failure, the same as a real count of zero; only the message tells them
            // apart.
            count = 0;
            var mensagem = new Mensagem();

            try
            {
                count = Connector.SelectCount<T>(where, args);
            }
            catch (Exception ex)
            {
                ExceptionHandlerBlock.CatchGetBlock(ex, ref mensagem);
            }

            return mensagem;
        }

        #endregion
    }
}
