/*
 * Clicking the title asks Controller.DisplayFloatingSession to show this control's DataContext as
 * a Session, passing the mouse event args along.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Elrivan.Ux.Controls
{
  public partial class MySessionSummary : UserControl
  {
    public MySessionSummary ()
    {
      InitializeComponent();
      ctlTitle.MouseLeftButtonDown += (o, e) =>  { Controller.Instance.DisplayFloatingSession(this.DataContext as Model.Session, e); };
    }
  }
}
