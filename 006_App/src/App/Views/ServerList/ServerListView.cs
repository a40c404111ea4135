using App.Views.ServerList;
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

namespace App.Views.ServerList
{
public class ServerListView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
{

        internal object tbByCountryName;
            internal object tbByPing;
            internal object self;

            private bool _contentLoaded;
            internal static object instance;
    public ServerListView()
    {
        InitializeRuntime();
        InitializeEnvironment();
InitializeComponent();
    }

    /// <summary>
    /// InitializeComponent
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent()
    {
    if (_contentLoaded)
    {
return;
    }
    _contentLoaded = true;
System.Uri resourceLocater = new System.Uri((string)GetResourceUri(41376), System.UriKind.Relative);

System.Windows.Application.LoadComponent(this, resourceLocater);
    }
    
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification="Generated code.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Naming", "CA1811:AvoidUncalledPrivateCode", Justification="Generated code.")]
    internal System.Delegate _CreateDelegate(System.Type delegateType, string handler)
    {
        return (System.Delegate.CreateDelegate(delegateType, this, handler));
    }
    
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
    switch (connectionId)
    {
    case 1:
        this.self = ((ServerListView)(target));
        return;
    case 2:
        this.tbByCountryName = ((System.Windows.Controls.TextBlock)(target));
        return;
    case 3:
        this.tbByPing = ((System.Windows.Controls.TextBlock)(target));
        return;
        }
        this._contentLoaded = true;
        }

        internal static void InitializeRuntime() => ResourceStrings.ResourceLoader.gGyVOh70J0();

        internal static void InitializeEnvironment() => fuKAkiYpngMWg9v5ciI.AppBootstrapper.mgMHNk7zsct8G();

        internal static bool IsInstanceNull() => instance == null;

        internal static ServerListView GetInstance() => (ServerListView)instance;

        internal static object GetResourceUri(int offset) => ResourceStrings.ResourceLoader.iNKVrUsGS8(offset);

        internal static void LoadComponent(object obj, object uri) => System.Windows.Application.LoadComponent(obj, (System.Uri)uri);

        internal static object CreateDelegate(Type delegateType, object obj, object handler) => Delegate.CreateDelegate(delegateType, obj, (string)handler);
    }
}
