/*
 * Markup extension that gives a XAML target property its initial value and then pushes every later
 * value of a DataResource into it. ProvideValue records the target object and property. The
 * DataResource setter subscribes to the resource's Changed event. Each change is converted to the
 * property's type and written to either a dependency property or a plain CLR property.
 */
namespace Calmedor.Common.GUI.Helpers
{
    using System;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Markup;


    public class DataResourceBindingExtension : MarkupExtension
    {
        private object _targetObject;

        private object _targetProperty;

        private DataResource _dataResource;


        public DataResource DataResource 
        {
            get => _dataResource; 
            set
            {
                // Returning early on the same instance keeps the handler from being attached
                // twice.
                if (ReferenceEquals(_dataResource, value)) return;

                if (_dataResource != null)
                {
                    _dataResource.Changed -= OnDataResourceChanged;
                }

                _dataResource = value;

                if (_dataResource != null)
                {
                    _dataResource.Changed += OnDataResourceChanged;
                }
            } 
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var target = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget)); 

            // OnDataResourceChanged writes to these fields; a Changed event raised before
            // ProvideValue finds them null and does nothing.
            _targetObject = target.TargetObject;

            _targetProperty = target.TargetProperty;    

            if (this.DataResource.BindingTarget != null) return this.DataResource.BindingTarget; 

            if (!(_targetProperty is PropertyInfo p)) 
            { 
                // targeting a dependency property

                if (!(_targetProperty is DependencyProperty d)) return this.DataResource.BindingTarget; 

                // With no resource value yet, the dependency property keeps its current value.
                return ((DependencyObject)_targetObject).GetValue(d); 
            } 


            // targeting a property

            try 
            {
                // A CLR property starts with a fresh instance of its type, e.g. 0 for int; a
                // string has no parameterless constructor and falls to the catch, which returns
                // the resource's value, null at this point.
                return Activator.CreateInstance(p.PropertyType); 
            }
            catch (MissingMethodException) 
            { 
                // if no parameterless constructors

                return this.DataResource.BindingTarget; 
            }
        } 

        private void OnDataResourceChanged(object sender, EventArgs args)
        {
            object value; 

            // targeting a dependency property

            if (_targetProperty is DependencyProperty d) 
            { 
                value = ChangeType(((DataResource)sender).BindingTarget, d.PropertyType);

                ((DependencyObject)_targetObject).SetValue(d, value); 

                return; 
            } 


            // targeting a property

            if (!(_targetProperty is PropertyInfo p)) return; 

            value = ChangeType(((DataResource)sender).BindingTarget, p.PropertyType); 

            p.SetValue( 
                        _targetObject, 
                        value,
                        new object[0] 
                      ); 
        }

        private object ChangeType(object value, Type type)
        {
            object result = null;

            try
            {
                // Only InvalidCastException is caught, in which case the raw value is used; other
                // conversion exceptions reach the caller.
                result = Convert.ChangeType(value, type);
            }
            catch (InvalidCastException)
            {
                result = value;
            }

            return result;
        }
    }
}
