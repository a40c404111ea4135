using System.Windows;

namespace Calmedor.Common.GUI.Helpers
{
	/// <summary>
	/// The value holder DataResourceBindingExtension reads: BindingTarget is usually bound in XAML,
	/// and every change of it raises the Freezable's Changed event that the extension listens to.
	/// </summary>
	public class DataResource : Freezable
	{
		public static readonly DependencyProperty BindingTargetProperty =
			DependencyProperty.Register(nameof(BindingTarget), typeof(object), typeof(DataResource), new UIPropertyMetadata(null));

		public object BindingTarget
		{
			get => GetValue(BindingTargetProperty);
			set => SetValue(BindingTargetProperty, value);
		}

		protected override Freezable CreateInstanceCore() => new DataResource();
	}
}
