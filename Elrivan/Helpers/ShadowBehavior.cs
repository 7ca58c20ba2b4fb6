/*
 * Attachable behavior that puts a soft drop shadow on its element while the pointer is over it.
 * OnAttached builds one shared DropShadowEffect and hooks MouseEnter and MouseLeave. Enter assigns
 * the effect and leave clears it, both only while IsEnabled is true. OnDetaching unhooks the two
 * handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection.Emit;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interactivity;
using System.Windows.Ink;
using System.Windows.Media.Effects;

namespace Elrivan.Ux.Helpers
{
  public class ShadowBehavior : Behavior<FrameworkElement>
  {
    private DropShadowEffect effect;

    public ShadowBehavior ()
    {
      // Enabled by default, so the shadow works without any setting in markup.
      this.IsEnabled = true;
    }

    protected override void OnAttached ()
    {
      base.OnAttached ();

      effect = new DropShadowEffect();
      // Requires an application resource named "Shadow" that is a SolidColorBrush; anything else
      // makes the cast null and this line throws.
      effect.Color = (Application.Current.Resources["Shadow"] as SolidColorBrush).Color;
      // Zero depth puts no offset on the shadow, so the blur spreads evenly on all sides.
      this.effect.ShadowDepth = 0;
      effect.BlurRadius = 6;

      this.AssociatedObject.MouseEnter += new MouseEventHandler (this.ObjectMouseEnter);
      this.AssociatedObject.MouseLeave += new MouseEventHandler (this.ObjectMouseLeave);
    }

    protected override void OnDetaching ()
    {
      base.OnDetaching ();

      // Removal works with new delegate instances because delegates compare equal by target and
      // method.
      this.AssociatedObject.MouseEnter -= new MouseEventHandler (this.ObjectMouseEnter);
      this.AssociatedObject.MouseLeave -= new MouseEventHandler (this.ObjectMouseLeave);
    }

    public bool IsEnabled { get; set; }

    private void ObjectMouseEnter (object sender, MouseEventArgs ea)
    {
      if (this.IsEnabled)
        this.AssociatedObject.Effect = this.effect;
    }

    private void ObjectMouseLeave (object sender, MouseEventArgs ea)
    {
      if (this.IsEnabled)
        this.AssociatedObject.Effect = null;
    }
  }
}
