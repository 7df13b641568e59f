/*
 * Gives business objects change notification with a fixed order of hooks around every field
 * assignment. Property setters call a SetValue overload. While InstanceCreated is false, the
 * overload only stores the value and returns false. Otherwise, and only when the value differs, it
 * runs OnBeforePropertyChange, BeforePropertyChanged, the assignment, OnPropertyChange,
 * PropertyChanged and OnAfterNotifyPropertyChanged in that order. Derived classes use these steps
 * to take undo snapshots, mark the object dirty or record history originals before the field is
 * overwritten. PropertyChanged subscribers are kept in two lists, so only some of them travel with
 * the object when it is serialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CoreLibrary.Connector;
using Csla;

namespace CoreLibrary.Business.Core
{
    [Serializable]
    public abstract class BindableBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Subscribers that fail the test in the add accessor are kept here. This field is not
        /// serialized, so a deserialized copy of the object no longer notifies them.
        /// </summary>
        [NonSerialized]
        private PropertyChangedEventHandler _nonSerializableHandlers;
        /// <summary>
        /// Holds public handlers declared on serializable types, and public static handlers. This
        /// list is serialized along with the object.
        /// </summary>
        private PropertyChangedEventHandler _serializableHandlers;
        
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // A handler goes to the serialized list only if its method is public and either
                // its declaring type is serializable or the method is static. For example, a
                // public instance method on a class without [Serializable] goes to the
                // non-serialized list.
                if (value.Method.IsPublic && (value.Method.DeclaringType.IsSerializable || value.Method.IsStatic))
                    _serializableHandlers = (PropertyChangedEventHandler) Delegate.Combine(_serializableHandlers, value);
                else
                    _nonSerializableHandlers = (PropertyChangedEventHandler) Delegate.Combine(_nonSerializableHandlers, value);
            }
            remove
            {
                // Uses the same test as add, so the handler is removed from the list it was added
                // to. Removing a handler that is not present leaves the list unchanged.
                if (value.Method.IsPublic && (value.Method.DeclaringType.IsSerializable || value.Method.IsStatic))
                    _serializableHandlers = (PropertyChangedEventHandler) Delegate.Remove(_serializableHandlers, value);
                else
                    _nonSerializableHandlers = (PropertyChangedEventHandler) Delegate.Remove(_nonSerializableHandlers, value);
            }
        }

        /// <summary>
        /// Defaults to true. While it is false, the SetValue overloads store values without hooks
        /// or events and return false. Derived code turns it off before a fetch and back on
        /// afterwards.
        /// </summary>
        [Ignore]
        [Browsable(false)]
        protected bool InstanceCreated { get; set; } = true;

        /// <summary>
        /// Notifies clients that a property value has changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Raise the PropertyChanged event.
            _nonSerializableHandlers?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            // Non-serialized subscribers are notified before serialized ones, and each list gets
            // its own event args instance.
            _serializableHandlers?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region BeforePropertyChanged 

        /// <summary>
        /// Raised after the OnBeforePropertyChange hook and before the field is assigned, so
        /// handlers still read the old value.
        /// </summary>
        protected event PropertyChangedEventHandler BeforePropertyChanged; 

        private void NotifyBeforePropertyChanged(string propertyName)
        {
            // Raise the BeforePropertyChanged event.
            this.BeforePropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Notifies clients that an unknown property value has changed.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnUnknownPropertyChanged()
        {
            // An empty property name is the data-binding convention for all properties having
            // changed.
            NotifyPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Altera o Field e notifica a mudança no PorpertyChanged.
        /// </summary>
        /// <typeparam name="T">Tipo do Field</typeparam>
        /// <param name="value">Value a ser alterado.</param>
        /// <param name="field">Field alvo para a alteração.</param>
        /// <param name="propertyName">Propriedade alterada.</param>
        /// <returns>Retorna "true" se o setValue modificar/atribuir um valor ao campo "field"  '</returns>
        protected virtual bool SetValue(string value, ref SmartDate field, [CallerMemberName] string propertyName = "")
        {
            // Null becomes an empty string and any other text is trimmed before it is compared or
            // stored; for example, " abc " is handled as "abc".
            if (value == null)
                value = string.Empty;
            else
                value = value.Trim();

            // During loading the text is assigned with no hooks or events, and false is returned
            // even though the field changed.
            if (!InstanceCreated)
            {
                field.Text = value;
                return false;
            }

            // Both comparisons use SmartDate's operators with a string operand. Only when one of
            // them holds does the change path run; otherwise the call does nothing and returns
            // false.
            if( (field == (string)null) || (field != value) )
            {
                // This hook runs before the assignment so that overrides taking snapshots or
                // originals see the old value. Moving the assignment above it would make them
                // capture the new one.
                OnBeforePropertyChange(propertyName);
                NotifyBeforePropertyChanged(propertyName);
                field.Text = value;
                // Runs after the field holds the new value and before PropertyChanged. State set
                // by overrides, such as the dirty flag, is therefore already in place when
                // subscribers react.
                OnPropertyChange(propertyName);  
                NotifyPropertyChanged(propertyName);
                OnAfterNotifyPropertyChanged(propertyName);             
                // True tells the caller that the field changed and every notification step ran.
                return true;
            }

            return false;
        }

        protected virtual bool SetValue(DateTime? value, ref SmartDate field, [CallerMemberName] string propertyName = "")
        {
            if (!InstanceCreated)
            {
                // During loading the nullable date is stored without any comparison or
                // notification.
                field.DateNullable = value;
                return false;
            }

            // Nullable equality treats two nulls as equal, so setting null on a field whose
            // DateNullable is already null raises nothing.
            if( (field == (string)null) || (!field.DateNullable.Equals(value)) )
            {
                OnBeforePropertyChange(propertyName);
                NotifyBeforePropertyChanged(propertyName);
                field.DateNullable = value;
                OnPropertyChange(propertyName);
                NotifyPropertyChanged(propertyName);
                OnAfterNotifyPropertyChanged(propertyName);
                return true;
            }

            return false;
        }  
        
        protected virtual bool SetValue(DateTime value, ref SmartDate field, [CallerMemberName] string propertyName = "")
        {
            if (!InstanceCreated)
            {
                field.Date = value;
                return false;
            }

            // DateTime.Equals compares ticks only, so two values with the same ticks but a
            // different Kind count as equal and raise no change.
            if ((field == (string) null) || (!field.Date.Equals(value)))
            {
                OnBeforePropertyChange(propertyName);
                NotifyBeforePropertyChanged(propertyName);
                field.Date = value;
                OnPropertyChange(propertyName);
                NotifyPropertyChanged(propertyName);
                OnAfterNotifyPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same steps as the SmartDate overloads, for the CytatorSmartDate field type.
        /// </summary>
        protected virtual bool SetValue(string value, ref CytatorSmartDate field, [CallerMemberName] string propertyName = "")
        {
            // Uses the same normalisation as the SmartDate text overload: null becomes empty and
            // other text is trimmed.
            if (value == null)
                value = string.Empty;
            else
                value = value.Trim();

            if (!InstanceCreated)
            {
                field.Text = value;
                return false;
            }

            if ((field == (string)null) || (field != value))
            {
                OnBeforePropertyChange(propertyName);
                NotifyBeforePropertyChanged(propertyName);
                field.Text = value;
                OnPropertyChange(propertyName);
                NotifyPropertyChanged(propertyName);
                OnAfterNotifyPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        protected virtual bool SetValue(DateTime? value, ref CytatorSmartDate field, [CallerMemberName] string propertyName = "")
        {
            if (!InstanceCreated)
            {
                field.DateNullable = value;
                return false;
            }

            if ((field == (string)null) || (!field.DateNullable.Equals(value)))
            {
                OnBeforePropertyChange(propertyName);
                NotifyBeforePropertyChanged(propertyName);
                field.DateNullable = value;
                OnPropertyChange(propertyName);
                NotifyPropertyChanged(propertyName);
                OnAfterNotifyPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        protected virtual bool SetValue(DateTime value, ref CytatorSmartDate field, [CallerMemberName] string propertyName = "")
        {
            if (!InstanceCreated)
            {
                field.Date = value;
                return false;
            }

            if ((field == (string)null) || (!field.Date.Equals(value)))
            {
                OnBeforePropertyChange(propertyName);
                NotifyBeforePropertyChanged(propertyName);
                field.Date = value;
                OnPropertyChange(propertyName);
                NotifyPropertyChanged(propertyName);
                OnAfterNotifyPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        protected virtual bool SetValue<T>(string key, ref T field, [CallerMemberName] string propertyName = "") where T : Enum
        {
            // A null key returns false without touching the field. Otherwise the key is turned
            // into a T value by Talberia.EnumKeyValue.GetEnum and passed to the generic SetValue,
            // with the caller's property name passed on explicitly.
            if (key == null)
                return false;

            return SetValue(Talberia.EnumKeyValue.GetEnum<T>(key), ref field, propertyName);
        }

        /// <summary>
        /// Atualiza o  campo enviado com um novo valor, e notifica o PropertyChanged
        /// </summary>
        /// <typeparam name="T">Type da os conteúdos em questões.</typeparam>
        /// <param name="value">Valor que será enviado para o campo</param>
        /// <param name="field">Campo que será atulizado</param>
        /// <param name="propertyName">Propriedade que representa o campo.</param>
        protected virtual bool SetValue<T>(T value, ref T field, [CallerMemberName] string propertyName = "")
        {
            // Loading path: the value is assigned as given. A null string is kept as null here,
            // because the empty-string normalisation below is not reached.
            if (!InstanceCreated)
            {
                field = value;
                return false;
            }

            // Only when T is string does a null value become empty; for other reference types null
            // stays null.
            if ( (value == null) && typeof(T).Equals(typeof(string)))
                value = (T)((object)string.Empty);

            // Example: with T string, a null field and a null value, value becomes "". IsEqual("",
            // null) is false, so the field is set to "" and the events fire.
            if (!IsEqual(value, field))
            {
                OnBeforePropertyChange(propertyName);
                NotifyBeforePropertyChanged(propertyName);
                field = value;
                OnPropertyChange(propertyName);
                NotifyPropertyChanged(propertyName);
                OnAfterNotifyPropertyChanged(propertyName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks both directions: the values are equal if both are null, or if v1.Equals(v2) or
        /// v2.Equals(v1) returns true. For example, v1 null and v2 "" leads to "".Equals(null),
        /// which is false.
        /// </summary>
        public virtual bool IsEqual(object v1, object v2)
        {
            if (v1 == null && v2 == null)
                return true;

            if ((v1 != null && v1.Equals(v2)) || (v2 != null && v2.Equals(v1)))
                return true;

            return false;
        }

        /// <summary>
        /// Internal, so only types in this assembly can override it. It is the first step of the
        /// change path, before the field is written.
        /// </summary>
        internal virtual void OnBeforePropertyChange(string propertyName) { }
        #endregion

        /// <summary>
        /// Called right after the field is written and before PropertyChanged is raised.
        /// </summary>
        internal virtual void OnPropertyChange(string propertyName) { }

        /// <summary>
        /// Last step of the change path, after all PropertyChanged subscribers have run.
        /// </summary>
        protected virtual void OnAfterNotifyPropertyChanged(string propertyName) { }
    }
}
