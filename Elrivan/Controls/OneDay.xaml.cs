/*
 * Day calendar that draws sessions on a canvas over a time grid. The constructor builds 20
 * half-hour rows from 8 AM and lays a canvas over them. DisplaySessions keeps sessions starting on
 * Day, maps each to 15-minute slots, and merges time-overlapping runs into groups. DisplayOneGroup
 * then splits a fixed width evenly among a group's sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Elrivan.Ux.Model;

namespace Elrivan.Ux.Controls
{
  /// <summary>
  /// Placement of one session in 15-minute slots counted from startHour; 40 slots cover 8:00 to
  /// 18:00.
  /// </summary>
  public class SessionLayout
  {
    public int StartSlot { get; set; }
    public int SlotCount { get; set; }
    public Session Session { get; set; }
  }

  public partial class OneDay : UserControl
  {
    const int startHour = 8;
    const int endHour = 18;
    /// <summary>
    /// Pixel height of one 15-minute slot: half of the 22 px a half-hour row gets in the
    /// constructor.
    /// </summary>
    const int elementHeight = 11;
    private Canvas ctlRawCanvas;

    public static readonly DependencyProperty DayTextProperty =
      DependencyProperty.Register("DayText", typeof(string), typeof(OneDay), new PropertyMetadata("3/15/2010"));

    public string DayText
    {
      get { return this.GetValue(DayTextProperty) as string; }
      set { this.SetValue(DayTextProperty, value); }
    }

    /// <summary>
    /// Parses DayText with the invariant culture and falls back to a fixed default date when the
    /// text does not parse.
    /// </summary>
    public DateTime Day
    {
      get
      {
        DateTime d;
        if (DateTime.TryParse(DayText, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
          return d;
        else
          return new DateTime(2010, 3, 15);
      }
    }

    private void DisplayOneGroup (List<SessionLayout> sessions)
    {
      const int width = 282;
      // Even share of the width per session; the caller never passes an empty group. Example: 3
      // sessions give 282/3 = 94, so they start at x = 52, 146 and 240 with width 93.
      int section = width / sessions.Count;
      int index = 0;

      foreach (SessionLayout sl in sessions)
      {
        int x = index;
        // Slot index times 11 px; slot 6 gives y = 66.
        int y = elementHeight * sl.StartSlot;
        int height = elementHeight * sl.SlotCount;

        MySessionInCalendar ctlSession = new MySessionInCalendar ();
        Canvas.SetLeft(ctlSession, 52 + x);
        Canvas.SetTop (ctlSession, y - 1);
        ctlSession.Width = section - 1;
        ctlSession.Height = height + 1;
        ctlSession.DataContext = sl.Session;
        this.ctlRawCanvas.Children.Add(ctlSession);

        index += section;
      }
    }

    public void DisplaySessions (IEnumerable<Session> sessions)
    {
      // Clearing first makes each call replace the previous drawing rather than add to it.
      this.ctlRawCanvas.Children.Clear();

      DateTime thisDay = this.Day;
      DateTime nextDay = thisDay.AddDays(1);

      List<SessionLayout> sessionsInGroup = null;
      int? currentGroupEnd = null;

      // Only sessions starting within this calendar day are kept, sorted by start so the grouping
      // below sees them in time order.
      foreach (Session s in sessions.Where (s => s.StartTime >= thisDay && s.StartTime < nextDay).OrderBy (s => s.StartTime))
      {
        SessionLayout sl = new SessionLayout();
        sl.Session = s;

        // Minutes since midnight minus 480, divided by 15 and truncated. Example: 9:40 gives 580 -
        // 480 = 100, and 100 / 15 = 6. Starts before 8 AM go negative and are clamped to 0; starts
        // after the last slot clamp to 39.
        sl.StartSlot = ((int) (s.StartTime - thisDay).TotalMinutes - startHour*60)/15;
        if (sl.StartSlot < 0) sl.StartSlot = 0;
        if (sl.StartSlot >= 40) sl.StartSlot = 39;

        // Rounds the duration up to whole slots: 50 minutes gives (50 + 14) / 15 = 4. A zero or
        // negative length gives 0 or less and becomes 1.
        sl.SlotCount = (int)((s.EndTime - s.StartTime).TotalMinutes + 14) / 15;
        if (sl.SlotCount <= 0) sl.SlotCount = 1;

        // Trims the session so it does not run past slot 40, the end of the grid.
        if (sl.StartSlot+sl.SlotCount > 40) sl.SlotCount = 40 - sl.StartSlot;

        // A new group starts only when the session begins after the group's end slot. A session
        // starting exactly at that end (A at slots 4 to 8, B at 8) joins the group and shares its
        // width.
        if (currentGroupEnd == null || sl.StartSlot > currentGroupEnd.Value)
        {
          // Commit current grp and start a new group
          if (sessionsInGroup != null) this.DisplayOneGroup(sessionsInGroup);

          sessionsInGroup = new List<SessionLayout>();
          currentGroupEnd = sl.StartSlot + sl.SlotCount;
        }
        else currentGroupEnd = Math.Max(currentGroupEnd.Value, sl.StartSlot + sl.SlotCount);

        sessionsInGroup.Add(sl);
      }
      // Flushes the last group, which the loop only commits when a later session starts a new one.
      if (sessionsInGroup != null) this.DisplayOneGroup(sessionsInGroup);
    }

    public OneDay ()
    {
      InitializeComponent();

      // Twenty auto-height rows, one per half hour from 8:00 to 17:30. The extra star row after
      // them takes any leftover height.
      for (int i=0; i<20; i++)
      {
        RowDefinition r = new RowDefinition ();
        r.Height = GridLength.Auto;
        this.gridMain.RowDefinitions.Add (r);
      }
      RowDefinition r2 = new RowDefinition ();
      r2.Height = new GridLength (1, GridUnitType.Star);
      this.gridMain.RowDefinitions.Add (r2);

      // Only the time of day matters here; labels read 08:00 AM, 08:30 AM and so on in 12-hour
      // invariant format.
      DateTime time = new DateTime (1900, 1, 1, startHour, 0, 0);
      for (int i=0; i<20; i++)
      {
        Border ctlBorder = new Border ();
        ctlBorder.Style = App.Current.Resources["OneDayBorderStyle"] as Style;
        ctlBorder.Height = 22;
        Grid.SetColumn (ctlBorder, 0);
        Grid.SetColumnSpan (ctlBorder, 2);
        Grid.SetRow (ctlBorder, i);

        TextBlock ctl = new TextBlock ();
        ctl.Style = App.Current.Resources["OneDayTextStyle"] as Style;
        ctl.Text = time.ToString ("hh:mm tt", CultureInfo.InvariantCulture);
        Grid.SetColumn (ctl, 0);
        Grid.SetRow (ctl, i);
        
        this.gridMain.Children.Add (ctlBorder);
        this.gridMain.Children.Add (ctl);
        time += TimeSpan.FromMinutes (30);
      }

      // add this one last so that it is on top
      ctlRawCanvas = new Canvas();
      Grid.SetColumn (ctlRawCanvas, 0);
      // The canvas covers column 0 and all 21 rows, so canvas coordinates start at the top of the
      // first time row.
      Grid.SetColumnSpan (ctlRawCanvas, 1);
      Grid.SetRow (ctlRawCanvas, 0);
      Grid.SetRowSpan (ctlRawCanvas, 21);
      this.gridMain.Children.Add (ctlRawCanvas);
    }
  }
}
