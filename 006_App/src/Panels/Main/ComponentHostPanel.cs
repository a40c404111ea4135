/*
 * Sealed user control that loads its markup from a relative XAML resource on construction, with a
 * flag keeping that load to a single run.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Panels.Main
{
	public sealed class ComponentHostPanel : UserControl, global::System.Windows.Markup.IComponentConnector
	{
		private bool _contentLoaded;

		public ComponentHostPanel()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Setting the flag before LoadComponent means a second call returns without loading, and a
		/// throw is not retried.
		/// </summary>
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		public void InitializeComponent()
		{
			if (_contentLoaded)
			{
				return;
			}
			_contentLoaded = true;
			global::System.Uri resourceLocater = new global::System.Uri("/COPVPN;component/Controls/Settings/DNSControl.xaml", global::System.UriKind.Relative);
			global::System.Windows.Application.LoadComponent(this, resourceLocater);
		}

		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
		{
			// Ignores connectionId and target and just marks the content as loaded.
			this._contentLoaded = true;
		}
	}
}
