/*
 * Adds change history to a business object. Before the first property change, and on demand, it
 * records each tracked property's value as the original. After a successful Save it passes the
 * sorted values to OnSaveHistory as a create, update or delete. The tracked properties come from
 * HistoryLogManager: StoreFields fills the baseline, GetListCurrentProperties reads current values
 * against it, and GetListChangedProperties keeps those that differ. After a reported save the
 * baseline is cleared, so the next change records a new one.
 */
using System;
using System.Collections.Generic;
using CoreLibrary.Business;
using CoreLibrary.Connector;
using Csla;
using CoreLibrary.Business.Core;
using System.ComponentModel;
using CoreLibrary.BusinessHistory.Core;
using System.Reflection;
using Talberia.Utils;

namespace CoreLibrary.BusinessHistory
{
    [Serializable()]
    public abstract class CytatorHistoryLogBusinessBase<T> : CytatorBusinessBase<T>, INoticeable, IHistoryLogging
        where T : CytatorHistoryLogBusinessBase<T>
    {
        /// <summary>
        /// Baseline of original and current values, null until StoreFields runs. NotUndoable makes
        /// UndoableBaseManager skip this field, so undoing edits does not roll back the baseline.
        /// </summary>
        [NotUndoable]
        List<HistoryLogPropertyValueInfo> _historyLogPropertyList;
        #region Regras do objeto

        /// <summary>
        /// Reads values through GetListCurrentProperties, so it also records a baseline if none
        /// exists yet.
        /// </summary>
        public bool HasChangedProperty()
        {
            return GetListChangedProperties().Count > 0;
        }

        #endregion
        #region Construtores
        protected CytatorHistoryLogBusinessBase() { }

        #endregion

        #region Save

        public override int Save()
        {
            // The flags are captured before base.Save changes them: an insert or update calls
            // MarkOld, and a delete calls MarkNew.
            bool isNew = IsNew;
            bool isDeleted = IsDeleted;
            // Only an old object counts as updated; a new dirty object is reported as created.
            bool isDirty = IsDirty && !IsNew;
                       
            int result = base.Save();            

            // A handled database error leaves IsNew as it was, and an old object dirty: nothing
            // took effect, so nothing is reported and the baseline is kept.
            if (IsNew == isNew && (isNew || IsDirty))
                return result;
            
            // Deletion wins because a deleted object is also dirty. If base.Save throws, nothing
            // is reported.
            if (isDeleted)
                NotifyDeleted();
            else if (isDirty)
                NotifyUpdated();
            else if (isNew)
                NotifyCreated();            

            // Dropping the baseline makes the next OnBeforePropertyChange or StoreFields record
            // the saved values as the new originals.
            _historyLogPropertyList = null;
                
            return result;
        }

        #endregion

        #region INoticeable

        void INoticeable.StoreFields()
        {
            this.StoreFields();
        }
        
        void INoticeable.NotifyCreated()
        {
            this.NotifyCreated();
        }

        void INoticeable.NotifyDeleted()
        {
            this.NotifyDeleted();
        }

        void INoticeable.NotifyUpdated()
        {
            this.NotifyUpdated();
        }

        /// <summary>
        /// While InstanceCreated is false, during a fetch, no baseline is taken because the values
        /// are still being loaded.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected void StoreFields()
        {
            //Caso o objeto não esteja pronto, não realizar o store.
            if (!InstanceCreated)
                return;

            // Armazenar o original na primeira vez que o método for chamado.
            if (_historyLogPropertyList == null)
            {
                // Pegar as propriedade que serão notificadas
                List<HistoryLogPropertyInfo> propertyList = HistoryLogManager.GetPropertyList(this.GetType());

                // Pegar os valores originais
                List<HistoryLogPropertyValueInfo> propertyValueList = new List<HistoryLogPropertyValueInfo>();
                // Original and current values start out equal, so nothing counts as changed until
                // the properties are read again later.
                foreach (HistoryLogPropertyInfo property in propertyList)
                {
                    object value = property.PropertyInfo.GetValue(this, null);
                    propertyValueList.Add(new HistoryLogPropertyValueInfo(property, value, value));
                }

                // Armazenar todos os valores
                _historyLogPropertyList = propertyValueList;
            }
            // Depois, atualizar os valores originais.
            else
            {
                // Pegar os valores originais
                foreach (HistoryLogPropertyValueInfo property in _historyLogPropertyList)
                {
                    // Later calls reuse the stored entries and reset both values, so change
                    // detection starts again from the current state.
                    object value = property.PropertyInfo.GetValue(this, null);
                    property.OriginalValue = value;
                    property.Value = value;
                }
            }
        }

        /// <summary>
        /// Updates Value on each stored entry and returns new entries, so sorting the result does
        /// not reorder the baseline.
        /// </summary>
        public List<HistoryLogPropertyValueInfo> GetListCurrentProperties()
        {
            List<HistoryLogPropertyValueInfo> resultList = new List<HistoryLogPropertyValueInfo>();

            // Enviar propriedades atuais para a resultList
            if (_historyLogPropertyList == null)
                StoreFields();

            foreach (HistoryLogPropertyValueInfo item in _historyLogPropertyList)
            {
                item.Value = item.PropertyInfo.GetValue(this, null);

                resultList.Add(new HistoryLogPropertyValueInfo(item.Property, item.OriginalValue, item.Value));
            }

            return resultList;
        }

        public List<HistoryLogPropertyValueInfo> GetListChangedProperties()
        {
            List<HistoryLogPropertyValueInfo> currentList = GetListCurrentProperties();
            List<HistoryLogPropertyValueInfo> changedList = new List<HistoryLogPropertyValueInfo>();

            foreach (HistoryLogPropertyValueInfo item in currentList)
            {
                // Example: original 5 and current 5 gives no entry; original null and current "x"
                // gives one.
                if( item.IsValueChanged )
                    changedList.Add(item);
            }

            return changedList;
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected void NotifyCreated()
        {
            // Pegar todas as propriedades atuais.
            List<HistoryLogPropertyValueInfo> propertyValues = GetListCurrentProperties();
            // Entries are ordered by DisplayName through CompareTo.
            propertyValues.Sort();
            OnSaveHistory(propertyValues.ToArray(), OperationTypes.Create);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected void NotifyUpdated()
        {
            // Pegar todas as propriedades alteradas.
            List<HistoryLogPropertyValueInfo> propertyValues = GetListChangedProperties();
            propertyValues.Sort();
            OnSaveHistory(propertyValues.ToArray(), OperationTypes.Update);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected void NotifyDeleted()
        {
            //Ao invés de pegar o original, eu vou pegar o atual e notificar o método OnSaveHist com o tipo de operacao Delete.
            List<HistoryLogPropertyValueInfo> propertyValues = GetListCurrentProperties() ;
            propertyValues.Sort();
            OnSaveHistory(propertyValues.ToArray(), OperationTypes.Delete);
        }
        
        /// <summary>
        /// Empty by default. Create and delete pass every tracked property, and update passes only
        /// the changed ones.
        /// </summary>
        protected virtual void OnSaveHistory(HistoryLogPropertyValueInfo[] historyLogProperties, OperationTypes operationType) {}    

        #endregion 

        protected override void OnMarkDirty()
        {
            base.OnMarkDirty();
        }

        internal override void OnBeforePropertyChange(string propertyName)
        {
            base.OnBeforePropertyChange(propertyName);

            // Taken before BindableBase writes the field, so the baseline holds the values from
            // before the change.
            if (_historyLogPropertyList == null)
                StoreFields();
        }

        #region IHistoryLogging Members
        
        [Browsable(false)]
        [Ignore]
        [NotNotifyPropertyChange]
        public virtual string HistoryLogObjectName
        {
            get
            {
                // The resolved name is cached in _historyLogObjectName, where an empty value means
                // not yet resolved.
                if (!string.IsNullOrEmpty(_historyLogObjectName))
                    return _historyLogObjectName;

                MemberInfo element = this.GetType();

                // DisplayNameAttribute is checked before DataAnnotations DisplayAttribute. If
                // neither gives a non-empty name, the type name is passed to
                // PropertyUtil.GetLabel.
                if (Attribute.IsDefined(element, typeof(DisplayNameAttribute)))
                {
                    object[] attributes = element.GetCustomAttributes(typeof(DisplayNameAttribute), true);
                    _historyLogObjectName = ((DisplayNameAttribute)attributes[0]).DisplayName;
                }
                else if (Attribute.IsDefined(element, typeof(System.ComponentModel.DataAnnotations.DisplayAttribute)))
                {
                    object[] attributes = element.GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.DisplayAttribute), true);
                    _historyLogObjectName = ((System.ComponentModel.DataAnnotations.DisplayAttribute)attributes[0]).Name;
                }

                if (string.IsNullOrEmpty(_historyLogObjectName))
                    _historyLogObjectName = PropertyUtil.GetLabel(element.Name);

                return _historyLogObjectName;
            }
        }

        string _historyLogObjectName = string.Empty;

        [Browsable(false)]
        [Ignore]
        [NotNotifyPropertyChange]
        public virtual Guid HistoryLogId
        {
            get 
            { 
                object value = GetIdValue();

                // A null or non-Guid value from GetIdValue throws NotSupportedException instead of
                // returning an empty Guid.
                if (!(value is Guid))
                    throw new NotSupportedException("O Identificador do objeto deve ser do tipo Guid quando herdado do HistoryLogBusinessBase.");

                return (Guid)value;
            }
        }

        #endregion
    }
}
