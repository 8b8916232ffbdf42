/*
 * Unit is an empty marker type passed to Match callbacks as a placeholder argument. The
 * value-change classes form layers. The non-generic base exposes old and new values as object
 * through IValueChangeEventArgs. The generic base stores the typed values and hands them back as
 * object. The two sealed classes only add constructors, and one also adds a Cancel flag.
 * ValueEventArgs carries a single value.
 */
using System;

namespace Calmezo.Connector
{
    public sealed class Unit
    {
    }

    public abstract class ValueChangeEventArgsSuperBase : EventArgs,
                                                          IValueChangeEventArgs
    {
        /// <summary>
        /// Explicit interface members, so the object-typed values are reached only through the
        /// interface and do not clash with the typed OldValue and NewValue of the derived classes.
        /// </summary>
        object IValueChangeEventArgs.OldValue
        {
            get
            {
                return OldValueCore;
            }
        }
        object IValueChangeEventArgs.NewValue
        {
            get
            {
                return NewValueCore;
            }
        }

        protected abstract object OldValueCore { get; }
        protected abstract object NewValueCore { get; }
    }

    public abstract class ValueChangeEventArgsBase<T> : ValueChangeEventArgsSuperBase,
                                                        IValueChangeEventArgs<T> 
    {
        protected ValueChangeEventArgsBase(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; }

        public T NewValue { get; }

        protected override object OldValueCore
        {
            get { return OldValue; }
        }
        protected override object NewValueCore
        {
            get { return NewValue; }
        }
    }

    public sealed class ValueChangeEventArgs<T> : ValueChangeEventArgsBase<T>               
    {
           
                         public ValueChangeEventArgs(T oldValue, T newValue) 
                            : base(oldValue, newValue)
                        {
                        }
    }

    public sealed class CancelableValueChangeEventArgs<T> : ValueChangeEventArgsBase<T>
    {
        public CancelableValueChangeEventArgs(T oldValue, T newValue)
            : base(oldValue, newValue)
        {
        }

        /// <summary>
        /// Handlers can set this flag; the class only stores it.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
