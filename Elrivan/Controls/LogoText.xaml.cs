/*
 * Shows a string through the Text dependency property. Each change copies the value into ctlValue
 * and replays storyChange. The default "[none]" does not trigger the callback, because the
 * callback runs only on changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Elrivan.Ux.Controls
{
    public partial class LogoText : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(LogoText), new PropertyMetadata("[none]", TextChanged));

        public string Text
        {
            get { return GetValue(TextProperty) as string; }
            set { SetValue(TextProperty, value); }
        }

        public LogoText()
        {
            InitializeComponent();
        }

        private static void TextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LogoText l = o as LogoText;

            // Reads back through the property, so the effective value is what gets shown.
            l.ctlValue.Text = l.Text;
            l.storyChange.Begin();
        }
    }
}
