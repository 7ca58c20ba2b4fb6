/*
 * The view only shows what it is given. The Controller pushes clock, user, sync and network state
 * into text blocks. The list methods fill the info panel and the calendar from the Controller's
 * collections. The only input handled here is a click on the sync queue control, which asks the
 * Controller to sync at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elrivan.Ux.Controls;
using Elrivan.Ux.Model;

namespace Elrivan.Ux
{
    /// <summary>
    /// The planner's page, which the Controller drives: it shows what the Controller gives it
    /// </summary>
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            InitializeComponent();

            this.ctlSyncQue.Clicked += (a, b) => Controller.Instance.ForceSync();
        }

        public void DisplayTime(DateTime time)
        {
            // The invariant culture keeps English day and month names whatever the machine's
            // locale, e.g. Mon, Mar 3, 2:05:09 PM.
            ctlTime.Text = time.ToString("ddd, MMM d, h:mm:ss tt", CultureInfo.InvariantCulture);
        }

        public void DisplayUser(string user)
        {
            ctlUser.Text = user;
        }

        public void DisplayLastSyncTime(DateTime? lastSync)
        {
            ctlLastSync.Text = lastSync.HasValue
                ? "Last sync: " + lastSync.Value.ToString("ddd, MMM d, h:mm tt", CultureInfo.InvariantCulture)
                : "Last sync: none yet";
        }

        public void LookDirty()
        {
            // LookDirty, LookClean and SetSyncUnavailable all write this one text block, so
            // whichever the Controller calls last is what shows.
            ctlSyncState.Text = "Changes not yet synced";
        }

        public void LookClean()
        {
            ctlSyncState.Text = "All changes synced";
        }

        public void LookBusy()
        {
            ctlSyncQue.IsBusy = true;
        }

        public void LookRelaxed()
        {
            ctlSyncQue.IsBusy = false;
        }

        public void DisplayNetworkStatus(bool online)
        {
            ctlNetwork.Text = online ? "Online" : "Offline";
            ctlNetwork.Foreground = new SolidColorBrush(online ? Color.FromArgb(0xFF, 0xC9, 0xD0, 0xD6) : Color.FromArgb(0xFF, 0xE8, 0xA3, 0x3D));
        }

        public void SetSyncUnavailable()
        {
            ctlSyncState.Text = "Sync unavailable";
        }

        public void DisplayTags()
        {
            ctlMixInfo.DisplayTags(Controller.Instance.GetSessionTags(), Controller.Instance.GetWorkshopTags());
        }

        public void DisplaySessions()
        {
            // ToList takes a copy, so the list keeps showing the collection as it was at this call
            // until the method runs again.
            ctlMixInfo.ctlSessionsList.ItemsSource = Controller.Instance.Sessions.ToList();
        }

        public void DisplayWorkshops()
        {
            ctlMixInfo.ctlWorkshopsList.ItemsSource = Controller.Instance.Workshops.ToList();
        }

        public void DisplaySpeakers()
        {
            ctlMixInfo.ctlSpeakersList.DataContext = Controller.Instance.Speakers.ToList();
        }

        public void DisplayMySessions()
        {
            // One copy feeds both the my-sessions list and each of the four day columns, so they
            // all show the same set.
            List<Session> mySessions = Controller.Instance.MySessions.ToList();
            ctlCalendar.ctlMySessions.ItemsSource = mySessions;
            foreach (OneDay day in new OneDay[] { ctlCalendar.ctlSun, ctlCalendar.ctlMon, ctlCalendar.ctlTue, ctlCalendar.ctlWed })
                day.DisplaySessions(mySessions);
        }

        public void DisplayFloatingSession(Session session, MouseEventArgs e)
        {
            Point at = e.GetPosition(LayoutRoot);
            ctlFloatingSession.DataContext = session;
            // The card sits 20 pixels left of and 10 above the pointer, clamped to the root's left
            // and top edges and kept from running past its right edge. With the pointer at x=500
            // on a 600-wide root and a 200-wide card, left is min(480, 400) = 400.
            Canvas.SetLeft(ctlFloatingSession, Math.Max(0, Math.Min(at.X - 20, LayoutRoot.ActualWidth - ctlFloatingSession.Width)));
            Canvas.SetTop(ctlFloatingSession, Math.Max(0, at.Y - 10));
            ctlFloatingSession.Visibility = Visibility.Visible;
        }
    }
}
