using RjnNAcS7TeuLAWtleUW;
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

namespace RjnNAcS7TeuLAWtleUW
{
public class MainView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
{
        private bool _contentLoaded;
        private static object instance;
    public MainView()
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
System.Uri resourceLocater = new System.Uri(ResourceStrings.ResourceLoader.iNKVrUsGS8(37774), System.UriKind.Relative);

System.Windows.Application.LoadComponent(this, resourceLocater);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification="Generated code.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Naming", "CA1811:AvoidUncalledPrivateCode", Justification="Generated code.")]
    internal System.Delegate _CreateDelegate(System.Type delegateType, string handler)
    {
        return (System.Delegate.CreateDelegate(delegateType, this, handler));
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

        internal static MainView GetInstance() => (MainView)instance;

        internal static void LoadComponent(object obj, object uri) => System.Windows.Application.LoadComponent(obj, (System.Uri)uri);

        internal static object CreateDelegate(Type delegateType, object obj, object handler) => Delegate.CreateDelegate(delegateType, obj, (string)handler);
    }
}
