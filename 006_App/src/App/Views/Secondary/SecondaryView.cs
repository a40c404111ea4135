using App.Views.Secondary;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Baml2006;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace App.Views.Secondary
{
public class SecondaryView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
{
        private bool _contentLoaded;
        internal static object instance;
    public SecondaryView()
    {
        InitializeRuntime();
        InitializeEnvironment();
InitializeComponent();

    }

    /// <summary>
    /// InitializeComponent
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void InitializeComponent()
    {
    if (_contentLoaded)
    {
return;
    }
    _contentLoaded = true;
System.Uri resourceLocater = new System.Uri((string)GetResourceUri(40574), System.UriKind.Relative);

System.Windows.Application.LoadComponent(this, resourceLocater);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
        _contentLoaded = true;
    }

        internal static void InitializeRuntime() => ResourceStrings.ResourceLoader.gGyVOh70J0();

        internal static void InitializeEnvironment() => fuKAkiYpngMWg9v5ciI.AppBootstrapper.mgMHNk7zsct8G();

        internal static bool IsInstanceNull() => instance == null;

        internal static SecondaryView GetInstance() => (SecondaryView)instance;

        internal static object GetResourceUri(int offset) => ResourceStrings.ResourceLoader.iNKVrUsGS8(offset);

        internal static void LoadComponent(object obj, object uri) => System.Windows.Application.LoadComponent(obj, (System.Uri)uri);
    }
}
