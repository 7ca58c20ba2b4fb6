/*
 * Displays one session in a calendar; a left click anywhere on its main grid passes the bound
 * Session and the mouse event to Controller.Instance.DisplayFloatingSession.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Elrivan.Ux.Model;

namespace Elrivan.Ux.Controls
{
    public partial class MySessionInCalendar : UserControl
    {
        public MySessionInCalendar()
        {
            InitializeComponent();
            this.gridMain.MouseLeftButtonDown += new MouseButtonEventHandler((o, e) =>
            {
                // The as cast yields null when the DataContext is not a Session.
                Controller.Instance.DisplayFloatingSession(this.DataContext as Session, e);
            });
        }

    }
}
