/*
 * Sets up ContactView so that construction initializes the string resources and calls
 * Startup5.Bootstrap2.Run2 before loading its markup. The relative URI of that markup is itself
 * fetched from the string resources. The remaining static members forward to those same services
 * or read a static instance slot.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Markup;
namespace Contact {
    /// <summary>
    /// ContactView
    /// </summary>
    public partial class ContactView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        private bool _contentLoaded;

        private static object currentContactView;

        public ContactView() {
            // Runs before InitializeComponent, which reads its markup URI through
            // StringResources.GetString.
            ResourceLoader.StringResources.Initialize();
            Startup5.Bootstrap2.Run2();
            InitializeComponent();
        }

        internal static void PrepareContactResources() {
            ResourceLoader.StringResources.Initialize();
        }

        internal static void PrepareContactModules() {
            Startup5.Bootstrap2.Run2();
        }

        internal static bool IsContactViewNull() {
            return (currentContactView == null);
        }

        internal static ContactView GetContactView() {
            // A null slot gives null, and an object of another type throws InvalidCastException.
            return ((ContactView)(currentContactView));
        }

        internal static object GetContactResource(int fileIndex) {
            return ResourceLoader.StringResources.GetString(fileIndex);
        }

        internal static void LoadContactComponent(object obj0, object obj1) {
            System.Windows.Application.LoadComponent(((System.Windows.Controls.UserControl)(obj0)), ((System.Uri)(obj1)));
        }
    }
}
