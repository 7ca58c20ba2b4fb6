/*
 * Switches a stacked calendar layout between five sections, a session list and four days, so that
 * one of them is expanded. Each section has a clickable header grid, a grid row, a content element
 * and two header borders. The constructor wires every header grid to OnGridClicked, which picks
 * that section's four pieces and hands them to ActivateDay. ActivateDay gives the chosen row the
 * remaining space and shrinks the others to their content. It also shows only the chosen content
 * and restyles every header as selected or unselected, using application-wide style resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elrivan.Ux.Controls
{
    public partial class Calendar : UserControl
    {
        /// <summary>
        /// Content element of each section; ActivateDay collapses every one of them before making
        /// the chosen one visible.
        /// </summary>
        private UIElement[] collapsableControls;
        /// <summary>
        /// Top header borders, whose Style and child TextBlock Style are swapped between the
        /// selected and unselected resource keys.
        /// </summary>
        private Border[] titleBorders;
        private Border[] titleBottoms;

        public Calendar()
        {
            // Must come first: the named elements used below are assigned while the XAML loads
            // here.
            this.InitializeComponent();

            this.gridMySessions.MouseLeftButtonDown += new MouseButtonEventHandler(this.OnGridClicked);
            this.gridSun.MouseLeftButtonDown += new MouseButtonEventHandler(this.OnGridClicked);
            this.gridMon.MouseLeftButtonDown += new MouseButtonEventHandler(this.OnGridClicked);
            this.gridTue.MouseLeftButtonDown += new MouseButtonEventHandler(this.OnGridClicked);
            this.gridWed.MouseLeftButtonDown += new MouseButtonEventHandler(this.OnGridClicked);

            this.collapsableControls = new UIElement[] { ctlMySessions, ctlSun, ctlMon, ctlTue, ctlWed };
            this.titleBorders = new Border[] { this.sessionListBorder, this.sunBorder, this.monBorder, this.tueBorder, this.wedBorder };
            this.titleBottoms = new Border[] { this.ctlMySessionsB, this.ctlSunB, this.ctlMonB, this.ctlTueB, this.ctlWedB };
        }

        private void OnGridClicked(object sender, MouseButtonEventArgs ea)
        {
            if (sender == this.gridMySessions)
                this.ActivateDay(this.rdMySessions, this.ctlMySessions, this.sessionListBorder, this.ctlMySessionsB);
            else if (sender == this.gridSun)
                this.ActivateDay(this.rdSun, this.ctlSun, this.sunBorder, this.ctlSunB);
            else if (sender == this.gridMon)
                this.ActivateDay(this.rdMon, this.ctlMon, this.monBorder, this.ctlMonB);
            else if (sender == this.gridTue)
                this.ActivateDay(this.rdTue, this.ctlTue, this.tueBorder, this.ctlTueB);
            else if (sender == this.gridWed)
                this.ActivateDay(this.rdWed, this.ctlWed, this.wedBorder, this.ctlWedB);
        }


        private void ActivateDay(RowDefinition rd, UIElement ctl, Border border, Border bottom)
        {
            // A section whose row is sized Auto is not expanded, so clicking the already expanded
            // section, whose row is star sized, changes nothing.
            if (rd.Height.IsAuto)
            {
                // E.g. clicking Mon while Sun is open makes rdMon 1* and returns rdSun to Auto,
                // while rows that already have Auto or fixed heights keep them.
                foreach (RowDefinition row in this.gridRoot.RowDefinitions)
                {
                    if (row == rd)
                        row.Height = new GridLength(1, GridUnitType.Star);
                    else if (row.Height.IsStar)
                        row.Height = GridLength.Auto;
                }

                foreach (UIElement control in this.collapsableControls)
                {
                    if (control.Visibility != Visibility.Collapsed)
                        control.Visibility = Visibility.Collapsed;
                }

                ctl.Visibility = Visibility.Visible;

                foreach (Border b in this.titleBorders)
                {
                    b.Style = Application.Current.Resources[b == border ? "CalendarTitleBackgroundTopStyle" : "CalendarTitleUnselectedBackgroundTopStyle"] as Style;
                    (b.Child as TextBlock).Style = Application.Current.Resources[b == border ? "CalendarTitleTextStyle" : "CalendarTitleUnselectedTextStyle"] as Style;
                }

                foreach (Border b in this.titleBottoms)
                {
                    b.Style = Application.Current.Resources[b == bottom ? "CalendarTitleBackgroundBottomStyle" : "CalendarTitleUnselectedBackgroundBottomStyle"] as Style;
                }
            }
        }
    }
}
