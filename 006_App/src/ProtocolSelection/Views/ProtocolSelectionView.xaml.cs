/*
 * Code-behind for a view with two list boxes that lets the user manage fallback protocols through
 * commands on the view model, which is cast from DataContext to ISettingsVM. Double-clicking an
 * entry in sourceList moves it into the fallback list, and double-clicking a row in targetList
 * removes it. Dragging within targetList swaps two entries in its ItemsSource. The press handler
 * stores _startPoint for the move handler, and the move handler stores _dragWhereTo for the drop
 * handler, so these three must run in that order.
 */
using Calmedor.Common.GUI;
using Calmedor.Common.GUI.Helpers;
using App.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Windows.Point;

namespace ProtocolSelection.Views
{
	/// <summary>
	/// Interaction logic for ProtocolSelectionView.xaml
	/// </summary>
	public partial class ProtocolSelectionView : UserControl, ISuggestionContainer
	{
		#region Private fields

		/// <summary>
		/// Where the left button went down in targetList, relative to the root element; the move
		/// handler measures drag distance from it.
		/// </summary>
		private Point _startPoint;
		/// <summary>
		/// Data item being dragged, which the drop handler locates by index to perform the swap.
		/// </summary>
		private object _dragWhereTo;

		#endregion

		public ProtocolSelectionView()
		{
			InitializeComponent();
			sourceList.SizeChanged += sourceList_SizeChanged;
		}

		/// <summary>
		/// Sizes sourceList once at 26 per item across both lists plus 4, for example 3 + 2 items
		/// give a height of 134.
		/// </summary>
		private void sourceList_SizeChanged(object sender, SizeChangedEventArgs arg)
		{
			if (arg.HeightChanged)
			{
				var size = arg.NewSize;
				if (size.Height > 0)
				{
					var count = targetList.Items.Count + sourceList.Items.Count;
					var list = (ListBox)sender;
					// Unsubscribing first keeps the Height assignment below from running this
					// handler again.
					sourceList.SizeChanged -= sourceList_SizeChanged;
					list.Height = (count * 26) + 4;
				}
			}
		}

		#region ISuggestionContainer implementation

		public IEnumerable<SuggestionItem> GetItems()
		{
			yield return SuggestionItem.FromParentTabItem(this);
		}

		#endregion

		private void sourceList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton != MouseButton.Left)
				return;

			var element = sourceList.SelectedItem;

			if (null == element) return;

			((ISettingsVM)DataContext).CommandMoveProtocolToFallback.Execute(element);
		}

		private void OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton != MouseButton.Left)
				return;

			object element = null;

			if (e.OriginalSource is Border || e.OriginalSource is TextBlock)
			{
				// Text inside a Button in the row is skipped, so clicking that button does not
				// also remove the protocol.
				if (e.OriginalSource is TextBlock && (e.OriginalSource as TextBlock).Parent is Button)
					return;

				element = targetList.SelectedItem;
			}

			if (null == element) return;

			((ISettingsVM)DataContext).CommandRemoveProtocolFromFallback.Execute(element);
		}

		private void targetList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			_startPoint = e.GetPosition(null);
		}

		private void targetList_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			var listBoxItem = (e.OriginalSource as DependencyObject).FindVisualParent<ListBoxItem>();
			if (listBoxItem == null)
				return;

			var diff = _startPoint - e.GetPosition(null);
			if (e.LeftButton != MouseButtonState.Pressed)
				return;

			// A drag begins only once the pointer moves past the system minimum distance on either
			// axis.
			if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance &&
				Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
				return;

			// Get the data object
			var item = listBoxItem.DataContext;
			// Initialize the drag & drop operation
			_dragWhereTo = item;
			DragDrop.DoDragDrop(listBoxItem, listBoxItem.DataContext, System.Windows.DragDropEffects.Move);
		}

		private void targetList_Drop(object sender, System.Windows.DragEventArgs e)
		{
			// The drop point's DataContext is the item dropped on; dragging index 2 onto index 0
			// exchanges just those two, and ItemsSource must implement IList.
			object target = null;
			if (e.OriginalSource is FrameworkElement)
				target = ((FrameworkElement)e.OriginalSource).DataContext;

			if (target != null)
			{
				var targetIndex = targetList.Items.IndexOf(target);
				var dragIndex = targetList.Items.IndexOf(_dragWhereTo);
				if (targetIndex != -1 && dragIndex != -1)
				{
					((IList)targetList.ItemsSource)[targetIndex] = _dragWhereTo;
					((IList)targetList.ItemsSource)[dragIndex] = target;
				}
			}
		}
	}
}
