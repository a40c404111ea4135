/*
 * Base class for view models that notify bindings of changes. Derived setters call SetProperty,
 * which stores the new value, runs an optional callback and raises PropertyChanged only when the
 * value differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calmedor.Common.GUI
{
    public abstract class NpcObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate to a local keeps the null check valid if the last handler
            // unsubscribes before the call.
            var handler = PropertyChanged;
            if (handler == null)
            {
                return;
            }
            handler(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T currentValue, T newValue, [CallerMemberName] string propertyName = "", Action onChange = null)
        {
            if (EqualityComparer<T>.Default.Equals(currentValue, newValue))
            {
                return false;
            }

            currentValue = newValue;
            if (onChange != null)
            {
                onChange();
            }
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
