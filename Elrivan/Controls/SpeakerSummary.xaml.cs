/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;
using Elrivan.Ux.Model;


namespace Elrivan.Ux.Controls
{
    public partial class SpeakerSummary : UserControl
    {
        public SpeakerSummary()
        {
            this.InitializeComponent();

        }
    }
}
