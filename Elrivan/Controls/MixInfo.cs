/*
 * Hosts three filter panels (sessions, workshops, speakers), chosen by clickable tab headers, and
 * turns their settings into LINQ queries over collections the caller supplies. The constructor
 * fills the sort and tag combo boxes and wires each input change to one of three events, so a
 * listener can run the matching Apply...Filter method again and redisplay the result. DisplayTags
 * fills the tag choices. Index 0 of each tag box is always "<any>", meaning no tag filter. Only
 * one panel is visible at a time, and SelectTag uses that visibility to decide which tag box to
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Elrivan.Ux.Model;

namespace Elrivan.Ux.Controls
{
    public partial class MixInfo : UserControl
    {
        /// <summary>
        /// Raised when a session sort, search text, tag or day choice changes; a listener can then
        /// query ApplySessionsFilter again.
        /// </summary>
        public event EventHandler SessionFilterChanged;
        public event EventHandler WorkshopFilterChanged;
        public event EventHandler SpeakerFilterChanged;
        private String oldWorkshopSearchText = "";

        public MixInfo()
        {
            InitializeComponent();

            //Sessions
            ctlSessionsSort.Items.Add("Most Recently Updated");
            ctlSessionsSort.Items.Add("Session title (A-Z)");
            ctlSessionsSort.Items.Add("Day (03/14-03/17)");
            // The order of these items matters: ApplySessionsFilter switches on SelectedIndex,
            // with 0 sorting by modification date descending, 1 by title and 2 by start time.
            ctlSessionsSort.SelectedIndex = 0;
            ctlSessionsSort.SelectionChanged += (a, b) => { FireSessionsFilterChanged(); };
            ctlSessionsSearch.TextChanged += (a, b) => { FireSessionsFilterChanged(); };
            ctlSessionsTags.Items.Add("<any>");
            // Index 0 is the "<any>" entry that ApplySessionsFilter treats as no tag filter;
            // DisplayTags later rebuilds this list with that entry kept first.
            ctlSessionsTags.SelectedIndex = 0;
            ctlSessionsTags.SelectionChanged += (a, b) => { FireSessionsFilterChanged(); };
            // Day toggles go through the same event as sort, search and tag, so every session
            // input shares one notification path.
            ctlSessionsDays.Changed += (a, b) => { FireSessionsFilterChanged(); };
            
            //Workshops
            ctlWorkshopsSort.Items.Add("Most Recently Updated");
            ctlWorkshopsSort.Items.Add("Workshop title (A-Z)");
            // Workshop sorting has two choices: index 0 sorts by modification date descending, and
            // any other index sorts by title.
            ctlWorkshopsSort.SelectedIndex = 0;
            ctlWorkshopsSort.SelectionChanged += (a, b) => { FireWorkshopsFilterChanged(); };
            ctlWorkshopsSearch.TextChanged += (a, b) => { FireWorkshopsFilterChanged(); };
            ctlWorkshopsTags.Items.Add("<any>");
            ctlWorkshopsTags.SelectedIndex = 0;
            ctlWorkshopsTags.SelectionChanged += (a, b) => { FireWorkshopsFilterChanged(); };

            //Speakers
            ctlSpeakersSearch.TextChanged += (a, b) => { SpeakerFilterChanged(this, EventArgs.Empty); };
            
            //Mouse down
            ctlSessionsSelector.MouseLeftButtonDown += OnTabItemMouseLeftButtonDown;
            // All three headers share one handler, which tells them apart by comparing each one
            // with the sender by reference.
            ctlWorkshopsSelector.MouseLeftButtonDown += OnTabItemMouseLeftButtonDown;
            ctlSpeakersSelector.MouseLeftButtonDown += OnTabItemMouseLeftButtonDown;
        }

        /// <summary>
        /// Switches tabs: the clicked header and its text get the selected styles from application
        /// resources, the other two get the unselected ones, and only the matching panel stays
        /// visible. A sender that is none of the three headers changes nothing.
        /// </summary>
        private void OnTabItemMouseLeftButtonDown(object sender, MouseButtonEventArgs ea)
        {
            if (ctlSessionsSelector == sender)
            {
                //Update styles
                ctlSessionsSelector.Style = Application.Current.Resources["SelectedTabItemStyle"] as Style;
                ctlWorkshopsSelector.Style = Application.Current.Resources["UnselectedTabItemStyle"] as Style;
                ctlSpeakersSelector.Style = Application.Current.Resources["UnselectedTabItemStyle"] as Style;
                ctlSessionsSelectorText.Style = Application.Current.Resources["TabItemSelectedTextStyle"] as Style;
                ctlWorkshopsSelectorText.Style = Application.Current.Resources["TabItemUnselectedTextStyle"] as Style;
                ctlSpeakersSelectorText.Style = Application.Current.Resources["TabItemUnselectedTextStyle"] as Style;
                ctlSessions.Visibility = Visibility.Visible;
                ctlWorkshops.Visibility = Visibility.Collapsed;
                ctlSpeakers.Visibility = Visibility.Collapsed;
            }
            if (ctlWorkshopsSelector == sender)
            {
                //Update styles
                ctlSessionsSelector.Style = Application.Current.Resources["UnselectedTabItemStyle"] as Style;
                ctlWorkshopsSelector.Style = Application.Current.Resources["SelectedTabItemStyle"] as Style;
                ctlSpeakersSelector.Style = Application.Current.Resources["UnselectedTabItemStyle"] as Style;
                ctlSessionsSelectorText.Style = Application.Current.Resources["TabItemUnselectedTextStyle"] as Style;
                ctlWorkshopsSelectorText.Style = Application.Current.Resources["TabItemSelectedTextStyle"] as Style;
                ctlSpeakersSelectorText.Style = Application.Current.Resources["TabItemUnselectedTextStyle"] as Style;
                ctlSessions.Visibility = Visibility.Collapsed;
                ctlWorkshops.Visibility = Visibility.Visible;
                ctlSpeakers.Visibility = Visibility.Collapsed;
            }
            if (ctlSpeakersSelector == sender)
            {
                //Update styles
                ctlSessionsSelector.Style = Application.Current.Resources["UnselectedTabItemStyle"] as Style;
                ctlWorkshopsSelector.Style = Application.Current.Resources["UnselectedTabItemStyle"] as Style;
                ctlSpeakersSelector.Style = Application.Current.Resources["SelectedTabItemStyle"] as Style;
                ctlSessionsSelectorText.Style = Application.Current.Resources["TabItemUnselectedTextStyle"] as Style;
                ctlWorkshopsSelectorText.Style = Application.Current.Resources["TabItemUnselectedTextStyle"] as Style;
                ctlSpeakersSelectorText.Style = Application.Current.Resources["TabItemSelectedTextStyle"] as Style;
                ctlSessions.Visibility = Visibility.Collapsed;
                ctlWorkshops.Visibility = Visibility.Collapsed;
                ctlSpeakers.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The null check skips raising the event when no handler is attached.
        /// </summary>
        private void FireSessionsFilterChanged()
        {
            if (SessionFilterChanged != null)
            {
                SessionFilterChanged(this, EventArgs.Empty);
            }
        }

        private void FireWorkshopsFilterChanged()
        {
            if (WorkshopFilterChanged != null)
            {
                WorkshopFilterChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Rebuilds one tag box from the given tags while trying to keep the current choice. The
        /// old SelectedItem is saved before Clear because clearing drops the selection.
        /// </summary>
        private void DisplayTags(ComboBox ctl, IEnumerable<String> tags)
        {
            Object selected = ctl.SelectedItem;
            ctl.Items.Clear();
            // "<any>" is added back first so index 0 keeps its no-filter meaning for the Apply
            // methods.
            ctl.Items.Add("<any>");
            foreach (String tag in tags)
            {
                // The tag "Workshop" is never offered as a choice.
                if (tag != "Workshop")
                {
                    ctl.Items.Add(tag);
                }
            }
            if (selected != null)
            {
                // If restoring the old item throws, or nothing was selected, the box falls back to
                // "<any>".
                try
                {
                    ctl.SelectedItem = selected;
                }
                catch
                {
                    ctl.SelectedIndex = 0;
                }
            }
            else
            {
                ctl.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Refreshes both tag boxes. Selection changes during the rebuild can raise the matching
        /// filter event through the SelectionChanged handlers wired in the constructor.
        /// </summary>
        internal void DisplayTags(IEnumerable<String> sessionTags, IEnumerable<String> workshopTags)
        {
            DisplayTags(ctlSessionsTags, sessionTags);
            DisplayTags(ctlWorkshopsTags, workshopTags);
        }

        /// <summary>
        /// Picks a tag in whichever of the sessions or workshops panels is visible; nothing happens
        /// while the speakers panel is shown. Setting SelectedItem goes through SelectionChanged,
        /// so the filter event follows.
        /// </summary>
        internal void SelectTag(String tag)
        {
            if (ctlSessions.Visibility == Visibility.Visible)
            {
                ctlSessionsTags.SelectedItem = tag;
            }
            else if (ctlWorkshops.Visibility == Visibility.Visible)
            {
                ctlWorkshopsTags.SelectedItem = tag;
            }
        }

        /// <summary>
        /// Builds a lazy query in stages: day filter, then search text, then tag, then sort. The
        /// search text is read once here, but the day toggles and the selected tag are read inside
        /// the lambdas. They therefore take their values when the result is enumerated, not when
        /// this method returns.
        /// </summary>
        internal IEnumerable<Session> ApplySessionsFilter(IEnumerable<Session> sessions)
        {
            //Optimization - no use to
            //attempt to sort, search, etc.
            //if no days selected, no session
            //pass the filter anyway. We can
            //immediately return an empty list.
            if (!ctlSessionsDays.IsMon && !ctlSessionsDays.IsTue && !ctlSessionsDays.IsWed)
            {
                return new List<Session>();
            }

            //Let's start with the datepicker
            IEnumerable<Session> workList = sessions;
            //If not all days are selected, filter
            if (!ctlSessionsDays.IsMon | !ctlSessionsDays.IsTue | !ctlSessionsDays.IsWed)
            {
                DateTime dtMon = new DateTime(2010, 3, 15);
                DateTime dtTue = new DateTime(2010, 3, 16);
                DateTime dtWed = new DateTime(2010, 3, 17);
                DateTime dtThu = new DateTime(2010, 3, 18);

                workList = sessions.Where((s) =>
                {
                    // Each selected day keeps sessions whose StartTime falls in a half-open range
                    // from that day's midnight up to the next midnight. A start at 23:59 counts
                    // for its own day, and one at exactly midnight counts for the following day.
                    return (ctlSessionsDays.IsMon && s.StartTime >= dtMon && s.StartTime < dtTue) ||
                        (ctlSessionsDays.IsTue && s.StartTime >= dtTue && s.StartTime < dtWed) ||
                        (ctlSessionsDays.IsWed && s.StartTime >= dtWed && s.StartTime < dtThu);
                });
            }

            IEnumerable<Session> searchList = workList;
            // Upper-casing both sides makes the match ignore case: a search of "  wpf " becomes
            // "WPF" and matches a title containing "Wpf". Text that is only whitespace counts as
            // no search.
            String txt = ctlSessionsSearch.Text.Trim().ToUpper();
            if (!String.IsNullOrEmpty(txt)) searchList = searchList.Where(
                                                        (s) =>
                                                        {
                                                            // A session passes if the text appears in its title,
                                                            // its description or any speaker's display name.
                                                            return s.Title.ToUpper().Contains(txt) ||
                                                                        s.Description.ToUpper().Contains(txt) ||
                                                                        s.Speakers.Any(sp => sp.DisplayName.ToUpper().Contains(txt));
                                                        });

            IEnumerable<Session> tagList = searchList;
            // Index 0 is "<any>", so no tag filter is applied; otherwise a session must list the
            // selected tag exactly.
            if (ctlSessionsTags.SelectedIndex != 0) tagList = tagList.Where((s) => { return s.Tags.Contains(ctlSessionsTags.SelectedItem as String); });

            switch (ctlSessionsSort.SelectedIndex)
            {
                case 0: return tagList.OrderByDescending((s) => { return s.ModifiedDate; });
                case 2: return tagList.OrderBy((s) => { return s.StartTime; });
                // Title sort serves both index 1 and any unexpected index.
                case 1:
                default: return tagList.OrderBy((s) => { return s.Title; });
            }
        }

        /// <summary>
        /// Uses the same search and tag stages as ApplySessionsFilter but has no day filter. Sort
        /// index 0 orders by newest modification date, and every other index orders by title.
        /// </summary>
        internal IEnumerable<Session> ApplyWorkshopsFilter(IEnumerable<Session> sessions)
        {
            IEnumerable<Session> searchList = sessions;
            String txt = ctlWorkshopsSearch.Text.Trim().ToUpper();
            if (!String.IsNullOrEmpty(txt)) searchList = searchList.Where(
                                                        (s) =>
                                                        {
                                                            return s.Title.ToUpper().Contains(txt) ||
                                                                        s.Description.ToUpper().Contains(txt) ||
                                                                        s.Speakers.Any(sp => sp.DisplayName.ToUpper().Contains(txt));
                                                        });

            IEnumerable<Session> tagList = searchList;
            if (ctlWorkshopsTags.SelectedIndex != 0) tagList = tagList.Where((s) => { return s.Tags.Contains(ctlWorkshopsTags.SelectedItem as String); });

            switch (ctlWorkshopsSort.SelectedIndex)
            {
                case 0: return tagList.OrderByDescending((s) => { return s.ModifiedDate; });
                default: return tagList.OrderBy((s) => { return s.Title; });
            }
        }

        /// <summary>
        /// Returns the input unchanged when the search text is blank. Otherwise it keeps speakers
        /// whose display name contains the trimmed text, ignoring case. The text is read from the
        /// box again for each speaker as the lazy result is enumerated.
        /// </summary>
        internal IEnumerable<Speaker> ApplySpeakerFilter(IEnumerable<Speaker> speakers)
        {
            if (String.IsNullOrEmpty(ctlSpeakersSearch.Text.Trim()))
            {
                return speakers;
            }
            else
            {
                return speakers.Where((s) => { return s.DisplayName.ToUpper().Contains(ctlSpeakersSearch.Text.Trim().ToUpper()); });
            }
        }
    }
}
