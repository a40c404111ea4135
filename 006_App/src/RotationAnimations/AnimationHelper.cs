/*
 * Builds and immediately starts a storyboard that spins an element endlessly about its centre
 * while animating its Opacity toward a caller-given value. Both animations share one duration and
 * repeat forever, so one cycle of ts is one full turn.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RotationAnimations
{
    internal abstract class AnimationHelper
    {
        /// <summary>
        /// 旋转动画
        /// </summary>
        /// <param name="target">图标控件</param>
        /// <param name="to">目标值</param>
        /// <param name="ts">时间</param>
        public static Storyboard CreateRotationStoryboard(object target, double to, TimeSpan ts)
        {
            Storyboard storyboard = new Storyboard();
            // Only To is set, so each cycle animates Opacity from the element's current value to
            // the given target.
            DoubleAnimation opacityAnimation = new DoubleAnimation()
            {
                //To的意思是：变换到什么值
                To = to,
                Duration = ts
            };
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("(Opacity)"));
            Storyboard.SetTarget(opacityAnimation, (DependencyObject)target);

            DoubleAnimation rotateAnimation = new DoubleAnimation()
            {
                To = 360,
                Duration = ts
            };
            // The property path only resolves if RenderTransform is a RotateTransform, so the next
            // lines replace any existing transform and centre the origin before the storyboard
            // starts.
            Storyboard.SetTargetProperty(rotateAnimation, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
            Storyboard.SetTarget(rotateAnimation, (DependencyObject)target);
            ((UIElement)target).RenderTransform = new RotateTransform();
            ((UIElement)target).RenderTransformOrigin = new Point(0.5, 0.5);

            //把这两个动画加进故事版里
            storyboard.Children.Add(rotateAnimation);
            storyboard.Children.Add(opacityAnimation);

            //写定故事版的开始时间
            storyboard.BeginTime = new TimeSpan(0);
            //Forever：永不停止
            storyboard.RepeatBehavior = RepeatBehavior.Forever;

            // Started here, and the returned storyboard is the caller's handle to stop or pause
            // it, e.g. with ts of 5 seconds the element turns 72 degrees per second.
            storyboard.Begin();
            return storyboard;
        }
    }
}
