using System.ComponentModel;
using System.Windows;

namespace Calmedor.Common.Localization
{
    public class DynamicResource : INotifyPropertyChanged
    {
        internal void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler changedEventHandler = this.PropertyChanged;
            if (changedEventHandler != null)
                changedEventHandler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns null when no WPF application is running or the resource is absent; a non-string
        /// resource throws on the cast.
        /// </summary>
        public string this[string key] => DynamicResource.GetResource(key);

        internal string this[ResourceName resourceName] => DynamicResource.GetResource(resourceName.Name);

        public event PropertyChangedEventHandler PropertyChanged;

        private static string GetResource(string key)
        {
            if (Application.Current == null)
                return null;
            // Resource keys are a fixed prefix joined to the given key.
            return (string) Application.Current.Resources[string.Concat(YVgjxIjNU1LZmsHpXq.R2BjPrDqxLnTAPycVG.bLDr3NoniT(1998), key)];
        }
    }
}
