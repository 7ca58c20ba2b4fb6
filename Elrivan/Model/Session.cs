/*
 * Presents one session to data-bound views: plain properties carry its data and speakers, and
 * read-only properties derive display strings, a visibility, a brush and flags from them on every
 * read. Only Subscribed and Expanded raise PropertyChanged, each under its own name and only when
 * the value changes. IsSeminar is the one derived value cached after its first read.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Globalization;

namespace Elrivan.Ux.Model
{
    public class Session : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public IEnumerable<Speaker> Speakers { get; set; }
        public IEnumerable<string> Tags { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Location { get; set; }
        public DateTime ModifiedDate { get; set; }

        private bool subscribed;
        public bool Subscribed
        {
            get { return subscribed; }
            set
            {
                if (value != subscribed)
                {
                    subscribed = value;
                    RaisePropertyChanged("Subscribed");
                }
            }
        }

        private bool expanded;
        public bool Expanded
        {
            get { return expanded; }
            set
            {
                if (value != expanded)
                {
                    expanded = value;
                    RaisePropertyChanged("Expanded");
                }
            }
        }

        public Visibility ExpandedDisplay
        {
            get
            {
                return Expanded ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Deferred query re-run over Tags each time it is enumerated, so Tags of Workshop and
        /// Cloud yields only Cloud.
        /// </summary>
        public IEnumerable<string> TagsDisplay
        {
            get
            {
                return Tags.Where(t => t != "Workshop");
            }
        }

        public string TimeDisplay
        {
            get
            {
                // Any StartTime outside a fixed four-day window, lower bound inclusive and upper
                // bound exclusive, shows as TBD instead of a formatted time.
                if (this.StartTime < new DateTime(2010, 3, 14) || this.StartTime >= new DateTime(2010, 3, 18))
                    return "Time: TBD";

                // Invariant culture keeps English names; a 9:00 to 10:30 morning slot renders the
                // weekday and month day, then "| 9:00 AM to 10:30 AM".
                return string.Format(CultureInfo.InvariantCulture, "{0:dddd, MMMM d} | {0:h:mm tt} to {1:h:mm tt}", this.StartTime, this.EndTime);
            }
        }


        public string TitlePlusBangDisplay
        {
            get { return Title; }
        }

        public string LocationDisplay
        {
            get
            {
                if (!string.IsNullOrEmpty(this.Location))
                    return this.Location;

                return "Location: TBD";
            }
        }

        public string StartAndLocationDisplay
        {
            get
            {
                return this.TimeDisplay + " | " + this.LocationDisplay;
            }
        }

        public string ModifiedDateDisplay
        {
            get { return "Updated: " + ModifiedDate.ToString("ddd, MMM d, h:mm tt", CultureInfo.InvariantCulture); }
        }

        private bool? isSeminar;
        public bool IsSeminar
        {
            get
            {
                // Computed on first read and kept, so later changes to Tags do not change
                // IsSeminar; it is true when no tag equals Workshop exactly.
                if (!isSeminar.HasValue)
                    isSeminar = !this.Tags.Contains("Workshop");

                return isSeminar.Value;
            }
        }

        public bool IsRecentlyUpdated
        {
            // Uses local current time; a ModifiedDate 23 hours ago gives true, 25 hours ago false.
            get { return DateTime.Now - ModifiedDate < TimeSpan.FromDays(1); }
        }
        public string RecentlyUpdatedDisplay
        {
            get { return IsRecentlyUpdated ? "Recently Updated: " + ModifiedDate.ToString("ddd, MMM d, h:mm tt", CultureInfo.InvariantCulture) : ""; }
        }

        public Brush IsRecentlyUpdatedDisplayBrush
        {
            // Looks the brush up by key in application resources on every read, returning Shadow
            // when recently updated.
            get { return Application.Current.Resources[IsRecentlyUpdated ? "Shadow" : "SessionLastUpdateText"] as Brush; }
        }


        private void RaisePropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }
}
