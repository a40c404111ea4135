using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
namespace Calmedor.Views.Intro
{
    public partial class PivotIndicator
    {
        /// <summary>Identifies the ItemsCount dependency property.</summary>
        public static readonly DependencyProperty ItemsCountProperty =
            DependencyProperty.Register("ItemsCount", typeof(int), typeof(PivotIndicator), new PropertyMetadata(0, OnItemsCountChanged));

        /// <summary>Identifies the SelectedIndex dependency property.</summary>
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(PivotIndicator), new PropertyMetadata(0, OnSelectedIndexChanged));

        /// <summary>Identifies the SelectedBrush dependency property.</summary>
        public static readonly DependencyProperty SelectedBrushProperty =
            DependencyProperty.Register(nameof(SelectedBrush), typeof(Brush), typeof(PivotIndicator), new PropertyMetadata(new SolidColorBrush(Colors.Black)));

        /// <summary>Fill of the indicators that are not selected.</summary>
        private readonly object _transparentBrush = new SolidColorBrush(Colors.Transparent);

        /// <summary>Outline of the indicators.</summary>
        private readonly object _grayBrush = new SolidColorBrush(Colors.LightGray);

        public Brush SelectedBrush
        {
            get => (Brush)GetValue(SelectedBrushProperty);
            set => SetValue(SelectedBrushProperty, value);
        }

        public int ItemsCount
        {
            get => (int)GetValue(ItemsCountProperty);
            set => SetValue(ItemsCountProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public PivotIndicator()
        {
            InitializeComponent();
            Loaded += delegate
            {
                // The window is looked up on Loaded because the control is not yet in a window's
                // tree when it is constructed.
                var window = Window.GetWindow(this);
                KeyEventHandler keyHandler = (s, e) =>
                {
                    switch (e.Key)
                    {
                        case Key.Right:
                            MoveSelection(1);
                            // Marking the arrow keys handled stops later handlers from also acting
                            // on the same key press.
                            e.Handled = true;
                            break;
                        case Key.Left:
                            MoveSelection(-1);
                            e.Handled = true;
                            break;
                    }
                };

                // This enables the keyboard control of the hosting window
                window.KeyDown += keyHandler;

                // Normal cleaning up
                Unloaded += delegate { window.KeyDown -= keyHandler; };
            };
        }

        public void MoveSelection(int delta)
        {
            // Only a step of one wraps exactly. With ItemsCount 5, index 4 + 1 gives 0 and index 0
            // - 1 gives 4, but a larger step past either end lands on the first or last dot, not
            // on the modular position.
            var value = SelectedIndex + delta;
            if (value < 0)
            {
                value = ItemsCount - 1;
            }
            else if (value >= ItemsCount)
            {
                value = 0;
            }
            SelectedIndex = value;
        }

        /// <summary>
        ///     Called when [items count changed].
        /// </summary>
        /// <param name="d">
        ///     The d.
        /// </param>
        /// <param name="args">
        ///     The <see cref="DependencyPropertyChangedEventArgs" /> instance
        ///     containing the event data.
        /// </param>
        private static void OnItemsCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            ((PivotIndicator)d).AddIndicators();
        }

        /// <summary>
        ///     Called when [selected page changed].
        /// </summary>
        /// <param name="d">
        ///     The d.
        /// </param>
        /// <param name="args">
        ///     The <see cref="DependencyPropertyChangedEventArgs" /> instance
        ///     containing the event data.
        /// </param>
        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            ((PivotIndicator)d).UpdateIndicators(Convert.ToInt32(args.OldValue), Convert.ToInt32(args.NewValue));
        }

        /// <summary>
        ///     Adds the indicators.
        /// </summary>
        private void AddIndicators()
        {
            // Clearing first lets any change of ItemsCount rebuild the row from nothing, so no old
            // dots remain.
            PageIndicators.Children.Clear();

            for (var i = 0; i < ItemsCount; i++)
            {
                var child = new Ellipse
                {
                    Height = 10,
                    Width = 10,
                    Margin = new Thickness(2, 0, 0, 0),
                    Stroke = (Brush)_grayBrush
                };
                child.StrokeThickness = 1;
                PageIndicators.Children.Add(child);
            }
            // New ellipses have no fill, so the current dot must be painted again after a rebuild.
            // Passing -1 as the old index skips clearing, since no earlier dot exists.
            UpdateIndicators(-1, SelectedIndex);
        }

        /// <summary>
        ///     Updates the indicators.
        /// </summary>
        /// <param name="last">
        ///     The last.
        /// </param>
        /// <param name="next">
        ///     The next.
        /// </param>
        private void UpdateIndicators(int last, int next)
        {
            // The range checks cover a SelectedIndex set before ItemsCount, or left beyond a
            // smaller count. Such an index paints nothing until a later change brings it into
            // range.
            if (last >= 0 && last < ItemsCount)
            {
                ((Ellipse)PageIndicators.Children[last]).Fill = (Brush)_transparentBrush;
            }

            // SelectedBrush is read only when a dot becomes current, so changing the brush later
            // does not repaint the dot already selected.
            if (next >= 0 && next < ItemsCount)
            {
                ((Ellipse)PageIndicators.Children[next]).Fill = SelectedBrush;
            }
        }
    }
}
