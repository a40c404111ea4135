/*
 * A user control that loops through the children of its grid, showing one at a time for 360 ms
 * each, as an animated indicator. One timer drives the loop, and a tick counter and the last shown
 * child live in its closure and carry over between ticks. The timer runs only while the control is
 * visible, so the loop picks up where it stopped when the control is shown again.
 */
namespace Calmedor.Views.Main
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for ConnectingIndicator.xaml
    /// </summary>
    public partial class ConnectingIndicator : UserControl
    {
        public ConnectingIndicator()
        {
            this.InitializeComponent();

            // In the designer no timer exists, so children keep their markup visibility.
            if (Calmedor.Common.GUI.DesignModeDetector.IsDesignMode)
            {
                return;
            }

            DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = System.TimeSpan.FromMilliseconds(360);

            int tick = 0;
            // Starts as the first child, so the first tick has nothing to hide; the grid needs at
            // least one child or this index throws.
            var widgetSlot = this.grid.Children[0];

            timer.Tick += new System.EventHandler((object sender, System.EventArgs e) =>
            {
                // The modulo wraps the counter, so with four children tick 5 picks child 1.
                var currSlot = this.grid.Children[tick % this.grid.Children.Count];

                currSlot.Visibility = Visibility.Visible;

                // With a single child, current and previous are the same, and this guard keeps it
                // from being hidden right after being shown.
                if (!object.Equals(widgetSlot, currSlot))
                {
                    widgetSlot.Visibility = Visibility.Collapsed;
                }

                widgetSlot = currSlot;

                tick++;
            });

            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler((object sender, DependencyPropertyChangedEventArgs e) =>
            {
                // NewValue is the new boolean visibility, so ticking stops while hidden.
                timer.IsEnabled = System.Convert.ToBoolean(e.NewValue);
            });
        }
    }
}
