/*
 * A message panel with an optional button and an optional pin toggle. Button clicks are forwarded
 * through ButtonEvent with this control as sender. The pin state lives in the text of ctlPin:
 * clicking toggles it between empty and "X", and Pin is true only while it holds "X".
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;

namespace Elrivan.Ux.Controls
{
    public partial class LoginWindow : UserControl
    {
        /// <summary>
        /// A public delegate field rather than an event, so any caller can assign or invoke it
        /// directly.
        /// </summary>
        public RoutedEventHandler ButtonEvent;

        public LoginWindow()
        {
            InitializeComponent();
        }

        public bool Pin { get { return ctlPin.Text == "X";  } }
        public string Text { get { return ctlWindowText.Text; } set { ctlWindowText.Text = value; } }
        public string ButtonText { get { return ctlButtonText.Text; } set { ctlButtonText.Text = value; } }
        public void Show() { Visibility = Visibility.Visible; }
        public Visibility ButtonVisibility { get { return ctlButtonBorder.Visibility; } set { ctlButtonBorder.Visibility = value; } }
        public Visibility PinVisibility { get { return ctlPinPanel.Visibility; } set { ctlPinPanel.Visibility = value; } }
        /// <summary>
        /// True only while this control's own Visibility is Visible, as set by Show.
        /// </summary>
        public bool Active { get { return Visibility == Visibility.Visible; } }

        private void ButtonHandler(object sender, RoutedEventArgs e)
        {
            if (ButtonEvent != null)
                ButtonEvent(this, e);
        }

        private void OnPinChanged(object sender, MouseEventArgs e)
        {
            // An empty text becomes "X"; any other text, including "X", becomes empty.
            ctlPin.Text = ctlPin.Text == "" ? "X" : "";
        }
    }
}
