/*
 * A clickable activity indicator: pressing its root grid raises Clicked, and IsBusy starts or
 * halts the activity storyboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elrivan.Ux.Controls
{
    public partial class SyncQue : UserControl
    {
        public event System.EventHandler Clicked;

        private bool isBusy;
        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }

            set
            {
                // Only a real change acts, so setting true twice does not restart the storyboard.
                if (value != this.isBusy)
                {
                    this.isBusy = value;

                    if (this.isBusy)
                    {
                        this.storyActivity.Begin();
                    }
                    else
                    {
                        // Stopping a storyboard returns animated values to their base values, so
                        // the current angle is saved and written back to leave the rotation where
                        // it halted.
                        double angle = this.transformRotate.Angle;
                        this.storyActivity.Stop();
                        this.transformRotate.Angle = angle;
                    }
                }
            }
        }

        public SyncQue()
        {
            this.InitializeComponent();

            this.gridRoot.MouseLeftButtonDown +=
                delegate(object sender, MouseButtonEventArgs e)
                {
                    if (this.Clicked != null)
                        this.Clicked(this, System.EventArgs.Empty);
                };
        }
    }
}
