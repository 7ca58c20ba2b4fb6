/*
 * A row of three day toggles (Mon, Tue, Wed), each holding a bool and showing it by swapping its
 * element's Style between two app-level resources. A click on one of the day elements flips its
 * flag through the property setter, which restyles it, then raises Changed so listeners can reread
 * IsMon, IsTue and IsWed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Elrivan.Ux.Controls
{
  public partial class DayControl : UserControl
  {
    public event EventHandler Changed;
    private bool isMon, isTue, isWed;

    public DayControl ()
    {
      InitializeComponent ();
      // Set through the properties rather than the fields so each element also gets the selected
      // style; this must follow InitializeComponent because the setters touch ctlMon, ctlTue and
      // ctlWed.
      this.IsMon = this.IsTue = this.IsWed = true;
    }
    private void OnClicked (object sender, MouseButtonEventArgs ea)
    {
      if (sender == this.ctlMon) IsMon = !IsMon;
      else if (sender == this.ctlTue) IsTue = !IsTue;
      else if (sender == this.ctlWed) IsWed = !IsWed;
      // Raised after every click routed here, even when the sender matched none of the three
      // elements.
      if (this.Changed != null) this.Changed (this, EventArgs.Empty);
    }
    public bool IsMon
    {
      get { return isMon; }
      set 
      {
        this.isMon = value;
        this.ctlMon.Style = App.Current.Resources[isMon ? "DayControlBackgroundSelectedStyle" : "DayControlBackgroundStyle"] as Style;
      }
    }
    public bool IsTue
    {
      get { return isTue; }
      set 
      { 
        this.isTue = value;
        this.ctlTue.Style = App.Current.Resources[isTue ? "DayControlBackgroundSelectedStyle" : "DayControlBackgroundStyle"] as Style;
      }
    }
    public bool IsWed
    {
      get { return isWed; }
      set 
      { 
        this.isWed = value;
        this.ctlWed.Style = App.Current.Resources[isWed ? "DayControlBackgroundSelectedStyle" : "DayControlBackgroundStyle"] as Style;
      }
    }
  }
}
