using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
 
using System.Resources;
using System.Windows;

namespace Calmedor.Common.Localization {
    public abstract class XamlLocalization {

        private static readonly HashSet<string> _Languages;
        // Held as object so the class loads where WPF does not (the tests' Mono); it holds the
        // merged English dictionary.
        private static object _XamlDictionary;
        private static readonly DynamicResource _dynamic;

        static XamlLocalization()
        {
            _Languages = new HashSet<string>();
            _dynamic = new DynamicResource();
        }


        /// <summary>
        /// Collects the file name of every .xaml or compiled .baml entry in the assembly's WPF resources
        /// as a language code. Call this before reading Languages, otherwise only en-US is listed.
        /// </summary>
        public static void InitLanguages(Assembly asm)
        {
            using (var stream = asm.GetManifestResourceStream(asm.GetName().Name + ".g.resources"))
            using (var reader = new ResourceReader(stream))
            {
                var items = reader.GetEnumerator();
                while (items.MoveNext())
                {
                    var file = (DictionaryEntry)items.Current;
                    // Keys are lowercased paths, and a compiled dictionary ends in .baml, e.g.
                    // "localization/languages/fr-fr.baml".
                    var key = file.Key.ToString();
                    var extension = Path.GetExtension(key);
                    if (extension.Equals(".xaml") || extension.Equals(".baml"))
                    {
                        // The file name without its extension, "fr-fr" here; the set drops
                        // duplicates.
                        var lang = Path.GetFileNameWithoutExtension(key);
                        _Languages.Add(lang);
                    }
                }
            }
        }

        /// <summary>
        /// en-US is always offered even without a matching file, once whatever the case of the file
        /// name, and names that are not valid cultures are dropped instead of throwing.
        /// </summary>
        public static IEnumerable<CultureInfo> Languages => new HashSet<string>(_Languages, StringComparer.OrdinalIgnoreCase) { "en-US" }.Select(TryGetCulture).Where(x => x != null);

        private static CultureInfo TryGetCulture(string code) {
            try {
                return new CultureInfo(code);
            } catch (Exception) {
                return null;
            }
        }

        public static void Set(string code) {
            // English goes in first so any key missing from the chosen language still has a value.
            if (code != "en-US") {
                Load("en-US");
            }
            Load(code);
            // A null property name tells every binding on Dynamic to refresh.
            Dynamic.OnPropertyChanged(null);
        }

        private static void Load(object code) {
            ResourceDictionary dict;
            try {
                dict = new ResourceDictionary {
                    Source = new Uri($"/{Assembly.GetExecutingAssembly().GetName().Name};component/Localization/Languages/{code}.xaml", UriKind.Relative)
                };
                    
            } catch (Exception)
            {
                // A language whose dictionary cannot be built is skipped and the current resources
                // stay as they are.
                return;
            }

            if(_XamlDictionary != null)
                Application.Current.Resources.MergedDictionaries.Remove((ResourceDictionary)_XamlDictionary);
            _XamlDictionary = null;

            Application.Current.Resources.MergedDictionaries.Add(dict);
            if ("en-US".Equals(code))
                _XamlDictionary = dict;
        }

        public static DynamicResource Dynamic => _dynamic;
       
    }
}
