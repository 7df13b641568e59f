using System;
using System.ComponentModel;
using System.Data.SqlClient;
using Talberia;
using CoreLibrary.Connector.Core;
using CoreLibrary.Connector;

namespace CoreLibrary.Business.Core
{
    /// <summary>
    /// Editable object with IsNew, IsDirty and IsDeleted flags. Save picks the insert, update or
    /// delete step and can turn database-raised errors into validation errors.
    /// </summary>
    [Serializable]
    public abstract class CytatorBusinessBase : ValidationBase, IDataPortalFetch, IEditableBusinessObject, IEditableObject, ICloneable, ISqlConnection
    {
        public abstract CytatorSqlConnector GetConnector();

        [Ignore]
        [Browsable(false)]
        [field: NonSerialized, NotUndoable]
        public CytatorSqlConnection CurrentConnection { get; set; }

        [Ignore]
        [Browsable(false)]
        public int ConnectionStringIndex { get; set; }

        #region Regras do Objeto

        private bool _isNew;
        private bool _isDirty;
        private bool _isDeleted;

        // Cri esta propriedade para deixar igual ao CSLA
        [Ignore]
        public bool IsNew
        {
            get { return _isNew;}
            protected set
            {
                if(!_isNew.Equals(value))
                {
                    _isNew = value;
                }
            }
        }

        // Criei esta propriedade para deixar igual ao CSLA
        [Ignore]
        public bool IsDirty
        {
            get { return _isDirty; }
            // OnMarkDirty fires only when the flag actually flips, so repeated MarkDirty calls
            // notify once.
            protected set
            {
                if (!_isDirty.Equals(value))
                {
                    _isDirty = value;
                    // notificar que deu alteração
                    OnMarkDirty();
                }
            }
        }

        [Ignore]        
        public bool IsDeleted
        {
            get { return _isDeleted; }
            protected set
            {
                if( !_isDeleted.Equals(value) )
                {
                    _isDeleted = value;
                }
            }
        }

        // Criei esta propriedade para deixar igual ao CSLA
        [Ignore]
        public virtual bool IsSavable
        {
            // A new object is savable even with no edits, as long as its rules pass.
            get { return (IsNew || IsDirty) && IsValid; }
        }

        #endregion

        #region Construtores

        protected CytatorBusinessBase() { }

        #endregion

        #region Métodos

        /// <summary>
        /// Marca a instância do objeto como criada. Este é o último passo na criação do objeto.
        /// </summary>
        protected void MarkInstanceCreated()
        {
            InstanceCreated = true;
            OnInstanceCreated();
        }

        protected void MarkOld()
        {
            IsNew = false;
            MarkClean();
        }

        protected void MarkDeleted()
        {
            IsDeleted = true;
            MarkDirty();
        }
            
        protected void MarkNew()
        {
            IsNew = true;
            IsDeleted = false;
            MarkDirty();
        }

        protected void MarkDirty()
        {
            IsDirty = true;
        }

		protected void MarkClean()
		{
			IsDirty = false;
		}

        protected virtual void OnMarkDirty()
        {
        }
        
        /// <summary>
        /// Fetch loads fields silently. OnDataPortalFetch then marks the object old and clean and
        /// re-enables notification, so loaded values never count as changes.
        /// </summary>
        void IDataPortalFetch.OnBeforeDataPortalFetch()
        {
            InstanceCreated = false;
        }
        
        void IDataPortalFetch.OnDataPortalFetch()
        {
            MarkOld();
            MarkInstanceCreated();
        }

        /// <summary>
        /// Método sobrescrevido pelos filhos para receber o evento OnInstanceCreated
        /// </summary>
        protected virtual void OnInstanceCreated() { }

        #region DataPortals

        /// <summary>
        /// Persist the business object. Currently it supports DataPortal_Insert, DataPortal_Update and DataPortal_DeleteSelf
        /// </summary>
        public virtual int Save()
        {
            int result = 0;

            // An object that is neither new nor changed returns 0 without being validated.
            if (!IsNew && !IsDirty)
                return result;

            // Validation happens before an insert or update, and the broken rules are listed in the
            // message. Deleting needs no valid object.
            if (!IsDeleted && !IsValid)
                throw new Exception(string.Format("O objeto não é válido e não pode ser salvo. Regras violadas:\r\n{0}", BrokenRulesCollection.ToString()));

            try
            {
                // Deletion is checked first because MarkDeleted also sets IsDirty. Afterwards the
                // object is new and not deleted, so a later Save would insert it again.
                if (IsDeleted)
                {
                    result = DataPortal_DeleteSelf();
                    MarkNew();  
                }
                else
                {
                    if (IsNew )
                        result = DataPortal_Insert();
                    else
                        result = DataPortal_Update();
                    // After a successful insert or update the object is old and clean.
                    MarkOld();
                }                                
            }
            #region tratar exceções
            catch (SqlException ex)
            {
                // A SqlException goes to CheckDataBaseRules and is rethrown unless it is marked
                // Handled. When handled, the flags keep their pre-save values but AcceptChanges
                // still runs.
                CheckDatabaseRulesEventArgs args = new CheckDatabaseRulesEventArgs(ex);

                CheckDataBaseRules(args);

                if (!args.Handled)
                    throw ex;
            }
            #endregion           

            // Drops the undo snapshot, so CancelEdit can no longer restore pre-save values.
            AcceptChanges();

            return result;
        }

        /// <summary>
        /// Mark the business object as deleted
        /// </summary>
        public virtual void Delete()
        {
            // A new object is never marked deleted, and repeated Delete calls change nothing.
            if (!IsNew && !IsDeleted)
                MarkDeleted();
        }


        /// <summary>
        /// Tratar o erro de violação de regras do banco.
        /// Provavelmente a stored procedure esta dando raise nesta exceção.
        /// </summary>
        protected virtual void CheckDataBaseRules(CheckDatabaseRulesEventArgs e)
        {
            // SQL Server reports RAISERROR with message text as error number 50000. Only that
            // number becomes a DatabaseValidationException carrying the message; other errors stay
            // unhandled.
            if (e.Exception.Number == 50000)
            {
                ///Desta forma estamos convertendo o Raiserrorda da store procedure em uma regra do csla.-> SetBroken
                throw new DatabaseValidationException(e.Exception.Message);
            }
        }

        protected void AttributesHaveChanged()
        {
            MarkDirty();
            CheckRules();
        }

        /// <summary>
        /// Derived classes override the steps Save needs. Save returns whatever the chosen step
        /// returns.
        /// </summary>
        protected virtual int DataPortal_Insert() { throw new NotImplementedException(); }

        protected virtual int DataPortal_Update() { throw new NotImplementedException(); }

        protected virtual int DataPortal_DeleteSelf() { throw new NotImplementedException(); }

        [Ignore]
        protected bool IsInEditMode { get; set; }

        /// <summary>
        /// Only enters edit mode. The snapshot is taken by the first property change afterwards, so
        /// an edit session with no changes has nothing to undo.
        /// </summary>
        public void BeginEdit()
        {
            IsInEditMode = true;
            if (CheckRulesPending)
                CheckRules();
        }

        /// <summary>
        /// CopyState keeps the first snapshot only, so CancelEdit restores the state from before
        /// the first change in the session.
        /// </summary>
        internal override void OnBeforePropertyChange(string propertyName)
        {
            base.OnBeforePropertyChange(propertyName);
            if (IsInEditMode)
                CopyState();
        }

        public void CancelEdit()
        {
            // IsUndoable is set by the first tracked change, so CancelEdit without changes just
            // leaves edit mode.
            if (IsUndoable)
            {
                // Roolback das alterações que estão em memória.
                UndoChanges();
                CheckRules();
            }
            IsInEditMode = false;
        }

        public void ApplyEdit()
        {
            AcceptChanges();
            IsInEditMode = false;
        }

        // Esse método é definido na interface, mas só serve para a confusão de contratos do framework.
        void IEditableObject.EndEdit()
        {
            // Não se usa este método no framework, foi criado o método ApplyEdit.
        }

        object ICloneable.Clone()
        {
            return Talberia.Serialization.ObjectCloner.Clone<object>(this);
        }


        #endregion

        #endregion

        /// <summary>
        /// Every tracked change marks the object dirty before the base hook marks it undoable and
        /// listeners are notified.
        /// </summary>
        internal override void OnPropertyChange(string propertyName)
        {
            // Marcar o objeto como alterado para que seja salvo
            MarkDirty();

            // Notificar alteração em suas próprias propriedades
            base.OnPropertyChange(propertyName);
        }
    }
}
