using System;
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

        /// <summary>
        /// Reads a full resource key: from the application's resources, where XamlLocalization
        /// merges the language dictionaries. The tests, which run where WPF does not, read keys
        /// through their own reader.
        /// </summary>
        internal static Func<string, string> Reader = ApplicationResource;

        private static string GetResource(string key)
        {
            // Resource keys are a fixed prefix joined to the given key.
            return Reader(string.Concat(HiddenStrings.StringResources.GetString(1998), key));
        }

        private static string ApplicationResource(string fullKey)
        {
            if (Application.Current == null)
                return null;
            return (string) Application.Current.Resources[fullKey];
        }
    }
}
