/*
 * Gives objects a single-level undo: CopyState snapshots field values into a byte buffer,
 * UndoChanges writes them back, and AcceptChanges drops the snapshot. Field lists come from
 * UndoableBaseManager for each runtime type. Plain fields are stored by value in a dictionary that
 * BinaryFormatter serializes. Fields holding IUndoableObject children pass the call on to the
 * child's own CopyState, UndoChanges or AcceptChanges. Only one snapshot exists at a time, and any
 * property change flags the object as undoable.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.ComponentModel;
using System.Collections.Specialized;
using Csla;
using CoreLibrary.Connector;

namespace CoreLibrary.Business.Core
{
    [Serializable]
    public abstract class UndoableBase : BindableBase, IUndoableObject, IBusinessObject
    {
        /// <summary>
        /// Holds the serialized snapshot; null means no snapshot exists. NotUndoable keeps it from
        /// being captured inside itself.
        /// </summary>
        [NotUndoable]
        // implementado em CopyState
        // implementado em UndoChanges
        private byte[] _stateBuffer;

        /// <summary>
        /// Set by any property change and cleared by UndoChanges and AcceptChanges; callers check
        /// it before undoing.
        /// </summary>
        private bool _isUndoable;
        [Ignore]
        public bool IsUndoable
        {
            get { return _isUndoable; }
            protected set
            {
                if(!_isUndoable.Equals(value))
                {
                    _isUndoable = value;
                }
            }
        }

        protected void MarkUndoable()
        {
            IsUndoable = true;
        }

        #region Construtores

        protected UndoableBase() { }

        #endregion

        #region ISupportUndo Members

        void IUndoableObject.CopyState()
        {
            CopyState();
        }

        void IUndoableObject.UndoChanges()
        {
            UndoChanges();
        }

        void IUndoableObject.AcceptChanges()
        {
            AcceptChanges();
        }

        /// <summary>
        /// A second call while a snapshot exists keeps the first one. All changes in one edit are
        /// therefore rolled back to the state before the first change.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected internal void CopyState()
        {
            //se já criou o state, então ignore.
            if (_stateBuffer != null)
                return;

            HybridDictionary state = new HybridDictionary();
            Type currentType = this.GetType();

            // copiar o state dos campos que não são Undoable.
            foreach (FieldInfo field in UndoableBaseManager.GetFieldList(currentType))
            {
                object value = field.GetValue(this);
                // Keys come from GetFieldName, so same-named fields on a base and a derived type
                // stay apart. Every stored value must be serializable by BinaryFormatter, or the
                // serialization below throws.
                state.Add(GetFieldName(field), value);
            }

            //copiar o state dos campos que são Undoable.
            foreach (FieldInfo field in UndoableBaseManager.GetUndoableFieldList(currentType))
            {
                object child = field.GetValue(this);
                if (child == null)
                {
                    // A null child is recorded by its key alone; UndoChanges uses the presence of
                    // that key to restore the null.
                    state.Add(GetFieldName(field), null);
                    continue;
                }
                ((IUndoableObject)child).CopyState();
            }

            // serializar o state.
            using (MemoryStream buffer = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(buffer, state);
                // ToArray copies the bytes, so the stream can be disposed afterwards.
                _stateBuffer = buffer.ToArray();
            }
            CopyStateComplete();
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void CopyStateComplete() 
        {
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        protected internal void UndoChanges()
        {

            // Without a snapshot there is nothing to restore, and IsUndoable is left as it is.
            if (_stateBuffer == null)
                return;


            // deserializar o state
            HybridDictionary state;
            using (MemoryStream buffer = new MemoryStream(_stateBuffer))
            {
                buffer.Position = 0;
                BinaryFormatter formatter = new BinaryFormatter();
                state = (HybridDictionary)formatter.Deserialize(buffer);
            }

            // Atribuir os estados aos campos
            Type currentType = this.GetType();

            // atribuir o state dos campos que não são Undoable.
            foreach (FieldInfo field in UndoableBaseManager.GetFieldList(currentType))
            {
                field.GetValue(this);
                // The HybridDictionary indexer returns null for a missing key, so a field with no
                // stored entry is set to null.
                field.SetValue(this, state[GetFieldName(field)]);
            }
            
            //atribuir o state dos campos que são Undoable.
            foreach (FieldInfo field in UndoableBaseManager.GetUndoableFieldList(currentType))
            {
                // se o valor for nulo. Setar o valor para nulo.
                object child = field.GetValue(this);
                // A present key means the child was null at snapshot time, so the field is reset
                // to null even if a child was assigned since. Otherwise the existing child
                // instance rolls back its own state.
                if (state.Contains(GetFieldName(field)))
                {
                    field.SetValue(this, null);
                    continue;
                }
                // se não for nulo, fazer o undo.
                if (child != null)
                    ((IUndoableObject)child).UndoChanges();
            }


            // Clearing the buffer lets the next CopyState take a fresh snapshot.
            _stateBuffer = null;
            IsUndoable = false;

            UndoChangesComplete();
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void UndoChangesComplete(){}


        /// <summary>
        /// Keeps the current values and discards the snapshot, its own and its children's.
        /// </summary>
        protected internal void AcceptChanges()
        {
            // Nothing is restored; the current values become the ones kept.
            _stateBuffer = null;
            IsUndoable = false;

            // GetFieldList fills the cache that GetUndoableFieldList reads.
            Type currentType = this.GetType();
            UndoableBaseManager.GetFieldList(currentType);
            foreach (FieldInfo field in UndoableBaseManager.GetUndoableFieldList(currentType))
            {
                object child = field.GetValue(this);
                if (child != null)
                    ((IUndoableObject)child).AcceptChanges();
            }
            AcceptChangesComplete();
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void AcceptChangesComplete(){}

        private static string GetFieldName(FieldInfo field)
        {
            // For example, a field _name declared on a class Customer gets the key
            // "Customer!_name".
            return field.DeclaringType.Name + "!" + field.Name;
        }

        internal override void OnPropertyChange(string propertyName)
        {
            // Any property change marks the object undoable before the rest of the override chain
            // runs.
            MarkUndoable();
            base.OnPropertyChange(propertyName);
        }
        #endregion
    }
}
