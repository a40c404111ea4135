/*
 * A sealed WPF user control whose constructor loads its XAML from a relative component resource
 * URI through Application.LoadComponent. The _contentLoaded flag makes that load happen once per
 * instance.
 */
using System;
using System.CodeDom.Compiler;

namespace XamlViews
{
	/// <summary>
	/// Interaction logic for ComponentView.xaml
	/// </summary>
	public sealed class ComponentView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
	{
		private bool _contentLoaded;

		public ComponentView()
		{
			this.InitializeComponent();
		}

		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}
			this._contentLoaded = true;
			System.Uri resourceLocater = new System.Uri("/Calmedor;component/uis/partialviews/bbhfgsykhsnbik9xixu.xaml", System.UriKind.Relative);

			System.Windows.Application.LoadComponent(this, resourceLocater);
		}

		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
		{
			// No case matches any id, so every call only sets _contentLoaded and wires no named
			// element.
			switch (connectionId)
			{
			default:
				this._contentLoaded = true;
				break;
			}
		}
	}
}
