/*
 * Defines entity types for offline synchronization: schedule items, speakers, tags, records
 * pairing schedule item ids with speaker ids and with tag ids, and a record holding one schedule
 * item id. Every type derives from the Sync Framework's OfflineDataObject and follows one pattern.
 * Each property has a backing field and a setter that compares the new value with the stored one
 * and, only when they differ, stores it and calls the base class's Update. Assigning a value equal
 * to the current one therefore never calls Update. The pairing types carry Guid ids (and, for
 * tags, a display name) rather than object references.
 */
using System;
using Microsoft.Synchronization.Offline;

namespace Elrivan.Ux.Model
{
    /// <summary>
    /// A schedule item with its ids, text fields, start and end times, and creation and
    /// modification stamps; SourceID is its one nullable id.
    /// </summary>
    public class DbScheduleItem : OfflineDataObject
    {
        private Guid _EventID;
        public Guid EventID
        {
            get
            {
                return _EventID;
            }

            set
            {
                // Guid != is a value comparison, not a reference one, so a separately built Guid
                // with the same bytes counts as unchanged.
                if (value != _EventID)
                {
                    _EventID = value;
                    // Update runs only after the new value is stored, so the field already holds
                    // it.
                    this.Update();
                }
            }
        }

        private Guid _ScheduleItemID;
        public Guid ScheduleItemID
        {
            get
            {
                return _ScheduleItemID;
            }

            set
            {
                if (value != _ScheduleItemID)
                {
                    _ScheduleItemID = value;
                    this.Update();
                }
            }
        }

        private string _Title;
        public string Title
        {
            get
            {
                return _Title;
            }

            set
            {
                // String != compares characters ordinally, so an equal copy of the current text
                // causes no Update, while null and the empty string count as different.
                if (value != _Title)
                {
                    _Title = value;
                    this.Update();
                }
            }
        }

        private DateTime _PublishedDate;
        public DateTime PublishedDate
        {
            get
            {
                return _PublishedDate;
            }

            set
            {
                // DateTime equality compares only ticks and ignores Kind, so the same clock value
                // re-assigned as Utc instead of Local makes no Update call.
                if (value != _PublishedDate)
                {
                    _PublishedDate = value;
                    this.Update();
                }
            }
        }

        private string _Body;
        public string Body
        {
            get
            {
                return _Body;
            }

            set
            {
                if (value != _Body)
                {
                    _Body = value;
                    this.Update();
                }
            }
        }

        private string _Location;
        public string Location
        {
            get
            {
                return _Location;
            }

            set
            {
                if (value != _Location)
                {
                    _Location = value;
                    this.Update();
                }
            }
        }

        private string _Type;
        public string Type
        {
            get
            {
                return _Type;
            }

            set
            {
                if (value != _Type)
                {
                    _Type = value;
                    this.Update();
                }
            }
        }

        private string _Code;
        public string Code
        {
            get
            {
                return _Code;
            }

            set
            {
                if (value != _Code)
                {
                    _Code = value;
                    this.Update();
                }
            }
        }

        private DateTime _StartTime;
        public DateTime StartTime
        {
            get
            {
                return _StartTime;
            }

            set
            {
                if (value != _StartTime)
                {
                    _StartTime = value;
                    this.Update();
                }
            }
        }

        private DateTime _EndTime;
        public DateTime EndTime
        {
            get
            {
                return _EndTime;
            }

            set
            {
                if (value != _EndTime)
                {
                    _EndTime = value;
                    this.Update();
                }
            }
        }

        private string _Slug;
        public string Slug
        {
            get
            {
                return _Slug;
            }

            set
            {
                if (value != _Slug)
                {
                    _Slug = value;
                    this.Update();
                }
            }
        }

        private DateTime _CreatedDate;
        public DateTime CreatedDate
        {
            get
            {
                return _CreatedDate;
            }

            set
            {
                if (value != _CreatedDate)
                {
                    _CreatedDate = value;
                    this.Update();
                }
            }
        }

        private DateTime _ModifiedDate;
        public DateTime ModifiedDate
        {
            get
            {
                return _ModifiedDate;
            }

            set
            {
                if (value != _ModifiedDate)
                {
                    _ModifiedDate = value;
                    this.Update();
                }
            }
        }

        private Guid? _SourceID;
        public Guid? SourceID
        {
            get
            {
                return _SourceID;
            }

            set
            {
                // Lifted comparison on Guid?: null to null is no change, while null to any Guid or
                // any Guid to null is a change.
                if (value != _SourceID)
                {
                    _SourceID = value;
                    this.Update();
                }

            }
        }
    }

    /// <summary>
    /// A speaker record; its setters keep the same compare-then-Update pattern, with each string
    /// compared by content.
    /// </summary>
    public class DbSpeaker : OfflineDataObject
    {
        private Guid _SpeakerID;
        public Guid SpeakerID
        {
            get
            {
                return _SpeakerID;
            }

            set
            {
                if (value != _SpeakerID)
                {
                    _SpeakerID = value;
                    this.Update();
                }
            }
        }

        private string _SpeakerName;
        public string SpeakerName
        {
            get
            {
                return _SpeakerName;
            }

            set
            {
                if (value != _SpeakerName)
                {
                    _SpeakerName = value;
                    this.Update();
                }
            }
        }

        /// <summary>
        /// Stored as its own field, so setting SpeakerFirstName or SpeakerLastName does not change
        /// it.
        /// </summary>
        private string _SpeakerDisplayName;
        public string SpeakerDisplayName
        {
            get
            {
                return _SpeakerDisplayName;
            }

            set
            {
                if (value != _SpeakerDisplayName)
                {
                    _SpeakerDisplayName = value;
                    this.Update();
                }
            }
        }

        private string _Bio;
        public string Bio
        {
            get
            {
                return _Bio;
            }

            set
            {
                if (value != _Bio)
                {
                    _Bio = value;
                    this.Update();
                }
            }
        }

        private string _SpeakerFirstName;
        public string SpeakerFirstName
        {
            get
            {
                return _SpeakerFirstName;
            }

            set
            {
                if (value != _SpeakerFirstName)
                {
                    _SpeakerFirstName = value;
                    this.Update();
                }
            }
        }

        private string _SpeakerLastName;
        public string SpeakerLastName
        {
            get
            {
                return _SpeakerLastName;
            }

            set
            {
                if (value != _SpeakerLastName)
                {
                    _SpeakerLastName = value;
                    this.Update();
                }
            }
        }
    }

    /// <summary>
    /// Record pairing one schedule item id with one speaker id, so a schedule item linked to
    /// several speakers takes one record per speaker.
    /// </summary>
    public class DbScheduleItemSpeakerRelationship : OfflineDataObject
    {
        private Guid _ScheduleItemID;
        public Guid ScheduleItemID
        {
            get
            {
                return _ScheduleItemID;
            }

            set
            {
                if (value != _ScheduleItemID)
                {
                    _ScheduleItemID = value;
                    this.Update();
                }
            }
        }

        private Guid _SpeakerID;
        public Guid SpeakerID
        {
            get
            {
                return _SpeakerID;
            }

            set
            {
                if (value != _SpeakerID)
                {
                    _SpeakerID = value;
                    this.Update();
                }
            }
        }
    }

    /// <summary>
    /// A tag record with its own id, a parent tag id and a name.
    /// </summary>
    public class DbTag : OfflineDataObject
    {
        /// <summary>
        /// Public field: writing it directly bypasses the ParentTagID setter, so no Update call
        /// follows.
        /// </summary>
        public Guid _ParentTagID;

        public Guid ParentTagID
        {
            get
            {
                return _ParentTagID;
            }

            set
            {
                if (value != _ParentTagID)
                {
                    _ParentTagID = value;
                    this.Update();
                }
            }
        }

        /// <summary>
        /// Public like _ParentTagID; only assignments through TagID call Update.
        /// </summary>
        public Guid _TagID;

        public Guid TagID
        {
            get
            {
                return _TagID;
            }

            set
            {
                // The comparison reads the field, so a prior direct write to _TagID changes what
                // counts as unchanged here.
                if (value != _TagID)
                {
                    _TagID = value;
                    this.Update();
                }
            }
        }

        /// <summary>
        /// Also public; assigning the field instead of TagName skips Update.
        /// </summary>
        public string _TagName;

        public string TagName
        {
            get
            {
                return this._TagName;
            }

            set
            {
                if (value != _TagName)
                {
                    _TagName = value;
                    this.Update();
                }
            }
        }
    }
    /// <summary>
    /// Record pairing a schedule item id with a tag id and carrying the tag's display name, so one
    /// tag linked to several items stores that name once per record.
    /// </summary>
    public class DbScheduleItemTagRelationship : OfflineDataObject
    {
        private Guid _ScheduleItemID;
        public Guid ScheduleItemID
        {
            get
            {
                return _ScheduleItemID;
            }

            set
            {
                if (value != _ScheduleItemID)
                {
                    _ScheduleItemID = value;
                    this.Update();
                }
            }
        }

        private Guid _TagID;
        public Guid TagID
        {
            get
            {
                return _TagID;
            }
            set
            {
                if (value != _TagID)
                {
                    _TagID = value;
                    this.Update();
                }
            }
        }

        private string _TagDisplayName;
        public string TagDisplayName
        {
            get { return _TagDisplayName; }
            set
            {
                if (value != _TagDisplayName)
                {
                    _TagDisplayName = value;
                    this.Update();
                }
            }
        }
    }

    /// <summary>
    /// Holds only a schedule item id, with the same compare-then-Update setter as the other types.
    /// </summary>
    public class DbScheduleItemSelection : OfflineDataObject
    {
        private Guid _ScheduleItemID;
        public Guid ScheduleItemID
        {
            get { return _ScheduleItemID; }
            set
            {
                if (value != _ScheduleItemID)
                {
                    _ScheduleItemID = value;
                    this.Update();
                }
            }
        }
    }
}
