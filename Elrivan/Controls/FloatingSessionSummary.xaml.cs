/*
 * Popup summary for the Session held in DataContext. The expander shows or hides the details grid,
 * and the plus/minus control subscribes or unsubscribes that session through Controller by Id. The
 * popup collapses itself when the pointer leaves its root grid or on a left click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Elrivan.Ux.Controls
{
  public partial class FloatingSessionSummary : UserControl
  {
    public FloatingSessionSummary()
    {
      InitializeComponent();

      this.ctlExpander.Changed += (a, b) =>
      {
        if (this.gridDetails.Visibility == Visibility.Collapsed) this.gridDetails.Visibility = Visibility.Visible;
        else this.gridDetails.Visibility = Visibility.Collapsed;
      };
      this.ctlPlusMinus.Changed += (a, b) =>
      {
        Model.Session s = this.DataContext as Model.Session;
        // IsMinus is passed as the subscribe flag; the null check skips the call when DataContext
        // is not a Session.
        if (s != null) Controller.Instance.Subscribe(s.Id, this.ctlPlusMinus.IsMinus);
      };
      this.gridRoot.MouseLeave += (a, b) =>
      {
        this.Visibility = Visibility.Collapsed;
      };
      this.MouseLeftButtonDown += (a, b) =>
      {
        this.Visibility = Visibility.Collapsed;
      };
    }
    private void OnSubscriptionChanged (object sender, EventArgs ea)
    {
      if (this.DataContext != null)
      {
        Model.Session s = this.DataContext as Model.Session;
        // Same Subscribe call as the plus/minus handler, guarded only by DataContext being
        // non-null.
        Controller.Instance.Subscribe (s.Id, ctlPlusMinus.IsMinus);
      }
    }
  }
}
