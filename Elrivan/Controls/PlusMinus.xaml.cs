/*
 * A round plus/minus toggle. Each left click flips IsMinus and raises Changed. The property's
 * change callback hides the vertical bar while IsMinus is true, so only the horizontal bar shows,
 * as a minus. Hovering swaps the circle's fill between two brushes taken from the application's
 * resources.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Elrivan.Ux.Controls
{
    public partial class PlusMinus : UserControl
    {
        public static readonly DependencyProperty IsMinusProperty = DependencyProperty.Register("IsMinus", typeof(bool), typeof(PlusMinus), new PropertyMetadata(false, IsMinusChanged));
        public bool IsMinus { get { return (bool)GetValue(IsMinusProperty); } set { SetValue(IsMinusProperty, value); } }
        public event EventHandler Changed;

        /// <summary>
        /// This runs on every change of IsMinus, whether it comes from a click, from code or from a
        /// binding, so the bar matches the value however it was set.
        /// </summary>
        private static void IsMinusChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PlusMinus x = o as PlusMinus;

            x.ctlVertical.Visibility = x.IsMinus ? Visibility.Collapsed : Visibility.Visible;
        }
        public PlusMinus()
        {
            InitializeComponent();

            this.MouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e)
            {
                // The click is marked handled so that the controls holding the toggle do not also
                // act on it.
                e.Handled = true;
                IsMinus = !IsMinus;

                if (Changed != null)
                    Changed(this, EventArgs.Empty);
            };
            this.MouseEnter += delegate(object a, MouseEventArgs b)
            {
                this.ctlCircle.Fill = (Application.Current.Resources["MiniControlHilite"] as SolidColorBrush);
            };
            this.MouseLeave += delegate(object a, MouseEventArgs b)
            {
                this.ctlCircle.Fill = (Application.Current.Resources["MiniControl"] as SolidColorBrush);
            };
        }
    }
}
