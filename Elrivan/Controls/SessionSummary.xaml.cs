/*
 * Expandable session summary bound to a Session in DataContext. The expander toggles the details
 * grid and reports the new state to Controller.Expand by Id. Plus/minus subscribes or
 * unsubscribes, and clicking a tag or speaker passes its text to Controller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Elrivan.Ux.Model;

namespace Elrivan.Ux.Controls
{
  public partial class SessionSummary : UserControl
  {
    public SessionSummary ()
    {
      InitializeComponent();
      this.ctlExpander.Changed += (a, b) =>
      {
        if (this.gridDetails.Visibility == Visibility.Collapsed)
          this.gridDetails.Visibility = Visibility.Visible;
        else
          this.gridDetails.Visibility = Visibility.Collapsed;

        // Casts DataContext without a null check, so this handler expects a Session to be bound.
        Controller.Instance.Expand ((this.DataContext as Session).Id, this.ctlExpander.IsExpanded);
      };
      this.ctlPlusMinus.Changed += (a, b) =>
      {
        Session s = this.DataContext as Session;
        if (s != null) Controller.Instance.Subscribe (s.Id, this.ctlPlusMinus.IsMinus);
      };
    }

    private void OnTagClicked (object sender, RoutedEventArgs ea)
    {
      Border ctl = sender as Border;
      // Expects sender to be a Border whose Child is a TextBlock; that block's text is passed as
      // the tag.
      Controller.Instance.ForceTag ((ctl.Child as TextBlock).Text);
    }
    private void OnSpeakerClicked (object sender, RoutedEventArgs ea)
    {
      TextBlock ctl = sender as TextBlock;
      Controller.Instance.ForceSpeaker (ctl.Text);
    }
  }
}
