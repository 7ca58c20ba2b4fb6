/*
 * Plays ambient animations on a timer that is started in the constructor and never stopped. Every
 * 45 seconds storyAmbient1 plays, and on every second tick storyAmbient0 also starts, once per 90
 * seconds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Elrivan.Ux.Controls
{
    public partial class MixLogo : UserControl
    {
        public MixLogo()
        {
            InitializeComponent();
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 45);
            // Tick counter captured by the lambda; it resets to 0 on reaching 2.
            int n = 0;
            timer.Tick += (a, b) =>
            {
                storyAmbient1.Begin();
                if (++n == 2)
                {
                    n = 0;
                    storyAmbient0.Begin();
                }
            };
            timer.Start();
        }
    }
}
