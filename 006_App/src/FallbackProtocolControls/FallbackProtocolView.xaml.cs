/*
 * Lets the user move protocols between a source ListBox and a target ListBox, and reorder the
 * target by drag and drop. A double-click passes the selected item to a command on the
 * ProtocolViewModel held in DataContext. For reordering, a left press records a start point and
 * mouse-move starts a move drag once the pointer passes the system drag distance. A drop then
 * swaps the dragged item with the item under the pointer in the target's ItemsSource, and the two
 * drag fields carry state between these handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace FallbackProtocolControls
{
    /// <summary>
    /// Interaction logic for FallbackProtocolView.xaml
    /// </summary>
    public partial class FallbackProtocolView : UserControl, IAppPage
    {

        /// <summary>
        /// Pointer position relative to the window root at the last left press, used as the origin
        /// for the drag-distance test.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Data item of the row being dragged, set when a drag starts and looked up by reference in
        /// the drop handler.
        /// </summary>
        private object _dragRowItem;
    
        public FallbackProtocolView()
        {
            InitializeComponent();
        }


        public IEnumerable<AppItem> GetItems()
        {
            yield return AppItem.FromPage(this);
        }

        #region Move item between two ListBoxes

        // List Box source
        private void sourceList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;

            var selectedItem = ((ListBox)sender).SelectedItem;

            if (selectedItem == null) return;

            ((ProtocolViewModel)DataContext).CommandMoveProtocolToFallback.Execute(selectedItem);
        }

        // List Box target
        private void targetList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;

            // Only double-clicks on a Border, or on a TextBlock that is not a Button's content,
            // remove the item, so double-clicking a button's text in a row does not also remove
            // that row.
            if (!(e.OriginalSource is Border))
            {
                if (!(e.OriginalSource is TextBlock)) return;
                if (((TextBlock)e.OriginalSource).Parent is Button) return;
            }

            var selectedItem = ((ListBox)sender).SelectedItem;

            if (selectedItem == null) return;

            ((ProtocolViewModel)DataContext).CommandRemoveProtocolFromFallback.Execute(selectedItem);
        }

        #endregion

        #region Drag and Drop inside of ListBox for ordering containers

      
        // List Box target
        private void targetList_Drop(object sender, DragEventArgs e)
        {
            // The element under the pointer gives the dropped-on row's item through its inherited
            // DataContext.
            var data = (e.OriginalSource as FrameworkElement)?.DataContext;

            if (data == null) return;

            var dragIndex = targetList.Items.IndexOf(_dragRowItem);
            var dropIndex = targetList.Items.IndexOf(data);

            // Both items must be found in the target list, otherwise the list is left unchanged.
            if (dragIndex == -1)
                return;

            if (dropIndex == -1)
                return;

            //swap rows
            var list = (IList)targetList.ItemsSource;
            // Writes go through ItemsSource as an IList, so it must allow indexed set. For
            // example, dragging index 0 onto index 2 exchanges those two items and leaves the rest
            // in place, and dropping an item onto itself writes it back unchanged.
            list[dropIndex] = _dragRowItem;
            list[dragIndex] = data;
        }

        private void targetList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
        }

        private void targetList_PreviewMouseMove(object sender, MouseEventArgs e)
        {

            var diff = _dragStartPoint - e.GetPosition(null);

            if (e.LeftButton != MouseButtonState.Pressed) return;

            // A drag starts only when movement passes the system minimum on at least one axis.
            if (!(Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance) &&
                !(Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)) return;

            var listViewItem = TreeHelper.FindAncestor<ListBoxItem>((DependencyObject) e.OriginalSource);

            if (listViewItem == null) return;

            _dragRowItem = listViewItem.DataContext;

            var effectiveItem = listViewItem.DataContext;
            DragDrop.DoDragDrop(listViewItem, effectiveItem, DragDropEffects.Move);

        }


        #endregion 

        private void sourceList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.HeightChanged) return;

            if (!(e.NewSize.Height > 0)) return;
            
            // The height is the combined item count of both lists times 26, plus 4. For example, 3
            // target items and 5 source items give 212.
            var height = (targetList.Items.Count + ((CollectionView) sourceList.Items).Count) * 26 + 4;
            //cast sender
            var lbSimulator = (ListBox) sender;

            // The handler detaches itself, so the height is computed once, at the first positive
            // height change, and later size changes do not recompute it.
            sourceList.SizeChanged -= sourceList_SizeChanged;


            //set the height for visible equality
            lbSimulator.Height = height;
        }
    }
}
