/*
 * Adds a Visible flag to a grid column. While it is false, coercion forces Width and MinWidth to
 * zero. The values set on the column are kept, so setting Visible back to true restores them.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calmedor.Common.GUI.Controls
{
	public class ColumnDefinitionExtended : ColumnDefinition
	{
		public static readonly DependencyProperty VisibleProperty = DependencyProperty.Register(nameof(Visible), typeof(bool), typeof(ColumnDefinitionExtended), new PropertyMetadata(true, OnVisibilityChanged));

		public bool Visible
		{
			get => (bool)GetValue(VisibleProperty);
			set => SetValue(VisibleProperty, value);
		}

		#region Visibility handling

		private static void OnVisibilityChanged(DependencyObject cd, DependencyPropertyChangedEventArgs e)
		{
			// Coercion normally runs only when the coerced property itself changes, so a change to
			// Visible must re-run it explicitly or the column keeps its old size.
			cd.CoerceValue(WidthProperty);
			cd.CoerceValue(MinWidthProperty);
		}

		static ColumnDefinitionExtended()
		{
			// The default width stays one star, as on a plain column; the coerce callback alone
			// hides the column.
			WidthProperty.OverrideMetadata(typeof(ColumnDefinitionExtended),
				new FrameworkPropertyMetadata(new GridLength(1d, GridUnitType.Star), null, WidthCoerceValue));

			MinWidthProperty.OverrideMetadata(typeof(ColumnDefinitionExtended),
				new FrameworkPropertyMetadata(0d, null, MinWidthCoerceValue));
		}

		private static object WidthCoerceValue(DependencyObject obj, object value)
		{
			// For example, a column set to 2* coerces to 0 pixels while hidden and back to 2* once
			// visible.
			return ((ColumnDefinitionExtended)obj).Visible
				? value
				: new GridLength(0d);
		}

		private static object MinWidthCoerceValue(DependencyObject obj, object value)
		{
			return ((ColumnDefinitionExtended)obj).Visible
				? value
				: 0d;
		}

		#endregion
	}
}
