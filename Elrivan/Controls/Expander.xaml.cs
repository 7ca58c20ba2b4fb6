/*
 * A clickable arrow that toggles between expanded and collapsed. A left click starts the expand or
 * collapse storyboard. IsExpanded changes, and Changed fires, only when that storyboard completes.
 * The arrow's vertical flip (ScaleY -1 when expanded, 1 when collapsed) is set both in the
 * property callback and at storyboard completion, so setting IsExpanded from code also flips the
 * arrow, without animation. Hovering swaps the arrow and circle fills between two application-wide
 * brushes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Elrivan.Ux.Controls
{
    public partial class Expander : UserControl
    {
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(Expander), new PropertyMetadata(false, IsExpandedChanged));
        public bool IsExpanded { get { return (bool)GetValue(IsExpandedProperty); } set { SetValue(IsExpandedProperty, value); } }
        public event EventHandler Changed;

        private static void IsExpandedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Expander x = o as Expander;

            // Runs on every change of IsExpanded, including changes made from code, so the arrow
            // always matches the state; -1 mirrors it vertically.
            x.transformScale.ScaleY = x.IsExpanded ? -1 : 1;
        }
        public Expander()
        {
            InitializeComponent();

            this.storyExpand.Completed += OnStoryBoardCompleted;
            this.storyUnexpand.Completed += OnStoryBoardCompleted;

            this.MouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e)
            {
                // Marking the click handled keeps it from bubbling up to parent elements.
                e.Handled = true;
                // The storyboard is chosen from the current state, which only changes on
                // completion, so a second click mid-animation starts the same storyboard again.
                if (IsExpanded)
                    this.storyUnexpand.Begin();
                else
                    this.storyExpand.Begin();
            };
            this.MouseEnter += delegate(object a, MouseEventArgs b)
            {
                // The brush is looked up on every hover; a missing key or a non-SolidColorBrush
                // resource gives null through the as cast.
                this.ctlArrow.Fill = (Application.Current.Resources["MiniControlHilite"] as SolidColorBrush);
                this.ctlCircle.Fill = (Application.Current.Resources["MiniControlHilite"] as SolidColorBrush);
            };
            this.MouseLeave += delegate(object a, MouseEventArgs b)
            { 
                this.ctlArrow.Fill = (Application.Current.Resources["MiniControl"] as SolidColorBrush);
                this.ctlCircle.Fill = (Application.Current.Resources["MiniControl"] as SolidColorBrush);
            };
        }

        /// <summary>
        /// One completion handler serves both storyboards and tells them apart by sender.
        /// </summary>
        private void OnStoryBoardCompleted(object sender, EventArgs ea)
        {
            if (sender == storyExpand)
            {
                // Stopping drops the storyboard's animated values, so the final arrow scale is
                // assigned directly to hold the end pose.
                storyExpand.Stop();
                transformScale.ScaleY = -1;
                IsExpanded = true;
            }
            else if (sender == storyUnexpand)
            {
                storyUnexpand.Stop();
                transformScale.ScaleY = 1;
                IsExpanded = false;
            }

            // Changed is raised only from a finished animation, never when IsExpanded is set from
            // code.
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }
}
