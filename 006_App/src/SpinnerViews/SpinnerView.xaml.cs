/*
 * Spinner control that starts four endless rotation storyboards on its named elements during
 * construction, each with its own period, so they turn at different speeds.
 */
using System;
using System.Windows.Controls;
using RotationAnimations;

namespace SpinnerViews
{
    /// <summary>
    /// SpinnerView.xaml 的交互逻辑
    /// </summary>
    internal sealed partial class SpinnerView : UserControl
    {
        public SpinnerView()
        {
            this.InitializeComponent();

            // Periods of 10, 5, 7 and 5 seconds give 36, 72, about 51 and 72 degrees per second.
            AnimationHelper.CreateRotationStoryboard(this.ThirdElement, 590, TimeSpan.FromSeconds(10));
            AnimationHelper.CreateRotationStoryboard(this.FirstElement, 590, TimeSpan.FromSeconds(5));
            AnimationHelper.CreateRotationStoryboard(this.SecondElement, 590, TimeSpan.FromSeconds(7));
            AnimationHelper.CreateRotationStoryboard(this.FourthElement, 590, TimeSpan.FromSeconds(5));
        }
    }
}
