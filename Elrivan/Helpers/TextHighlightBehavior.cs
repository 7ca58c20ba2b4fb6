/*
 * Attached to a TextBlock, swaps its Style to ActiveStyle and shows a hand cursor while the mouse
 * is over it. On leave it restores the style the TextBlock had when attached and sets an arrow
 * cursor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Elrivan.Ux.Helpers
{
    // This class is unfortunatley necessary to get underline behaviour on a text block, as we are automicatically
    // expending text to use all of the possible horizontal space.
    public class TextHighlightBehavior : Behavior<TextBlock>
    {
        Style inactiveStyle;

        Style activeStyle;
        public Style ActiveStyle
        {
            get { return activeStyle; }
            set { activeStyle = value; }
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            // Captured once at attach time, so a Style assigned to the TextBlock later is replaced
            // by this one on the next mouse leave.
            this.inactiveStyle = this.AssociatedObject.Style;
            this.AssociatedObject.MouseEnter += this.ObjectMouseEnter;
            this.AssociatedObject.MouseLeave += this.ObjectMouseLeave;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Unsubscribes both handlers and leaves the current Style and Cursor as they are.
            this.AssociatedObject.MouseEnter -= this.ObjectMouseEnter;
            this.AssociatedObject.MouseLeave -= this.ObjectMouseLeave;
        }

        private void ObjectMouseEnter(object sender, MouseEventArgs ea)
        {
            this.AssociatedObject.Style = this.activeStyle;
            this.AssociatedObject.Cursor = Cursors.Hand;
        }

        private void ObjectMouseLeave(object sender, MouseEventArgs ea)
        {
            this.AssociatedObject.Style = this.inactiveStyle;
            this.AssociatedObject.Cursor = Cursors.Arrow;
        }
    }
}
