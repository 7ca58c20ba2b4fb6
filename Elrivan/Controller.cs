/*
 * Drives a session-planner page from a local offline data cache that syncs with a service. Start
 * stores the page, service and user, then runs OnUxLoaded either right away or once the page
 * loads. That method sets up the display and a clock timer, then checks the isolated-storage
 * quota. A low quota shows a login window whose button leads to IncreaseIsolatedStorage; enough
 * quota leads to LoadCache, which opens the cache, registers its tables and loads it
 * asynchronously. After loading, a service status check decides whether background sync starts,
 * and RebindData rebuilds the session and speaker queries that the public properties filter for
 * the page.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Synchronization.Offline;
using Elrivan.Ux.Controls;
using Elrivan.Ux.Model;

namespace Elrivan.Ux
{
	/// <summary>
	/// Reached through Instance; Start must run before the list properties or the action methods
	/// are used, since page, cache and allSessions are unset until then.
	/// </summary>
	public class Controller
	{
		/// <summary>
		/// Created eagerly when the type initializes, but the public constructor still allows other
		/// instances.
		/// </summary>
		private static Controller instance = new Controller();

		/// <summary>
		/// Read in OnUxLoaded; its LastSync is rewritten after every completed sync.
		/// </summary>
		private LocalInfo localInfo;
		/// <summary>
		/// Stays null until CreateCache succeeds, which is why Close checks it before disposing.
		/// </summary>
		private OfflineDataCache cache;
		private MainPage page;

		/// <summary>
		/// Holds deferred LINQ queries from GetSessions and GetSpeakers, so each enumeration
		/// re-reads the cache tables and builds new model objects.
		/// </summary>
		IEnumerable<Session> allSessions;
		IEnumerable<Speaker> allSpeakers;
		/// <summary>
		/// Lets the clock timer redraw only when the second changes.
		/// </summary>
		private DateTime lastTick = DateTime.Now;
		private IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();
		/// <summary>
		/// Only the keys matter; they outlive RebindData so GetSessions can restore each session's
		/// Expanded flag.
		/// </summary>
		Dictionary<Guid, bool> expandedSessions = new Dictionary<Guid, bool>();
		PictureManager pictureManager;
		Uri service;
		string user;
		bool syncEnabled;
		/// <summary>
		/// Set by OnStatusError so the status dialog is shown at most once.
		/// </summary>
		bool notifiedSyncStatus;

		StatusController statusController;
		/// <summary>
		/// Added to published, start and end times in GetSessions; at zero hours the times pass
		/// through unchanged.
		/// </summary>
		TimeSpan timeOffset = TimeSpan.FromHours(0);

		public Controller()
		{
		}

		public static Controller Instance
		{
			get
			{
				return instance;
			}
		}

		/// <summary>
		/// Seminar sessions only, passed through the page's session filter before they are
		/// returned.
		/// </summary>
		public IEnumerable<Session> Sessions
		{
			get
			{
				return page.ctlMixInfo.ApplySessionsFilter(
					from s in allSessions
					where s.IsSeminar == true
					select s);
			}
		}

		/// <summary>
		/// Non-seminar sessions, passed through the workshop filter.
		/// </summary>
		public IEnumerable<Session> Workshops
		{
			get
			{
				return page.ctlMixInfo.ApplyWorkshopsFilter(
					from s in allSessions
					where !s.IsSeminar
					select s);
			}
		}

		public IEnumerable<Speaker> Speakers
		{
			get
			{
				return page.ctlMixInfo.ApplySpeakerFilter(allSpeakers);
			}
		}

		/// <summary>
		/// Subscribed sessions in title order; unlike the other lists, no page filter is applied.
		/// </summary>
		public IEnumerable<Session> MySessions
		{
			get
			{
				return from s in allSessions
					where s.Subscribed == true
					orderby s.Title
					select s;
			}
		}

		public void Start(MainPage page, Uri service, string user, bool startup)
		{
			this.page = page;
			this.service = service;
			statusController = new StatusController(new Uri(service, "/ServiceStatus.txt"));
			this.user = user;
			pictureManager = new PictureManager(iso);
			syncEnabled = true;

			// on startup wait until the page has loaded
			if (startup)
				page.Loaded += OnUxLoaded;
			else
				OnUxLoaded(page, new RoutedEventArgs());
		}

		public void Close()
		{
			if (cache != null)
				cache.Dispose();
		}

		/// <summary>
		/// Shows a dirty, anonymous initial state, hooks the two dialog buttons that resume
		/// startup, and starts the clock before moving on to the quota check.
		/// </summary>
		private void OnUxLoaded(object sender, RoutedEventArgs ea)
		{
			// load the local datetime of when we last synced
			localInfo = LocalInfo.Read();

			// display the current time
			page.DisplayTime(lastTick);

			// start with an anonymous logon
			page.DisplayUser("Anonymous");

			// populate our last sync time
			page.DisplayLastSyncTime(localInfo.LastSync);

			// start out looking "dirty"
			page.LookDirty();

			// wait for someone to want us to continue
			page.ctlOneApp.ButtonEvent += AppOpenedWindowClosed;
			// The login window's button continues startup once the user grants storage.
			page.ctlLogin.ButtonEvent += IncreaseIsolatedStorage;

			// start our timers
			var timer = new System.Windows.Threading.DispatcherTimer();
			// Ticks every 100 ms, but the display changes only when the second rolls over, so the
			// shown time lags real time by at most about 100 ms.
			timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
			timer.Tick += delegate
			{
				// update the clock
				DateTime now = DateTime.Now;
				if (lastTick.Second != now.Second)
				{
					lastTick = now;
					page.DisplayTime(now);
				}
			};

			// kick it off
			timer.Start();

			// continue after they accept local storage
			DisplayInitialWindow();
		}

		/// <summary>
		/// The threshold is 10 * 1024 * 1024 = 10,485,760 bytes. Also called again when a quota
		/// increase is refused, which shows the prompt again.
		/// </summary>
		private void DisplayInitialWindow()
		{
			// see if we've enough quota, typically 10mb just to be safe
			bool enoughQuota = (iso.Quota >= 10 * 1024 * 1024);
			if (!enoughQuota)
			{
				page.ctlLogin.Text = "Thank you for using the OBNOFEN Session Planner (Beta). This tool allows you to browse Sessions, Workshops\r\n" +
					"and Speakers and add them to your personalized calendar.\r\n" +
					"\r\n" +
					"Before we get started, did you know that the OBNOFEN Session Planner (Beta) is an \"offline\" application\r\n" +
					"and stores session data locally on your hard drive which is automatically synchronized with our\r\n" +
					"database in the cloud. Having the session data stored locally allows us to provide a richer, more\r\n" +
					"interactive and responsive user experience. It also allows you to use the application even if you\r\n" +
					"do not have a network connection.\r\n" +
					"\r\n" +
					"Click \"ALLOW\" to let this application enable \"offline\" mode.";
				page.ctlLogin.ButtonText = "ALLOW";
				page.ctlLogin.ButtonVisibility = System.Windows.Visibility.Visible;
				page.ctlLogin.PinVisibility = System.Windows.Visibility.Visible;
				page.ctlLogin.Show();
			}
			else
			{
				LoadCache();
			}
		}

		/// <summary>
		/// Does nothing when CreateCache fails; the RETRY button on the one-app window then calls
		/// this again through AppOpenedWindowClosed.
		/// </summary>
		private void LoadCache()
		{
			if (CreateCache())
			{
				// setup our cache wiht the tables we will use
				cache.AddReadOnlyTable<DbSpeaker>("speaker", s => s.SpeakerID);
				cache.AddReadOnlyTable<DbScheduleItem>("scheduleitem", s => s.ScheduleItemID);
				// The key joins the two IDs' string forms into one composite value.
				cache.AddReadOnlyTable<DbScheduleItemSpeakerRelationship>("scheduleitemspeakerrelationship", s => s.ScheduleItemID.ToString() + s.SpeakerID.ToString());
				cache.AddReadOnlyTable<DbTag>("tag", s => s.TagID);
				cache.AddReadOnlyTable<DbScheduleItemTagRelationship>("scheduleitemtagrelationship", s => s.ScheduleItemID.ToString() + s.TagID.ToString());
				// The only writable table; it holds the user's subscriptions.
				cache.AddTable<DbScheduleItemSelection>("scheduleitemselection", s => s.ScheduleItemID);

				// set our initial color
				page.DisplayNetworkStatus(cache.IsOnline);
				// The handler ignores its argument and reads IsOnline from the cache directly.
				cache.OnlineStatusChanged += (bool online) => page.DisplayNetworkStatus(cache.IsOnline);
				cache.SyncStarted += delegate(object o, SyncStartedEventArgs e) { page.LookBusy(); };
				// LastSync is stored and the data rebound even when the sync failed; only a
				// successful sync clears the dirty look.
				cache.SyncCompleted += delegate(object o, SyncCompleteEventArgs e)
				{
					// no more busy
					page.LookRelaxed();

					// update ux
					localInfo.LastSync = DateTime.Now;
					localInfo.Write();
					page.DisplayLastSyncTime(localInfo.LastSync);
					RebindData();

					// yay, we sync'ed correctly!
					if (e.SyncSucceeded)
						page.LookClean();
				};

				// The page stays busy until StartSync or a status error relaxes it.
				page.LookBusy();

				// set all our event handlers
				page.ctlMixInfo.SessionFilterChanged += (object a, EventArgs b) => page.DisplaySessions();
				page.ctlMixInfo.WorkshopFilterChanged += (object a, EventArgs b) => page.DisplayWorkshops();
				page.ctlMixInfo.SpeakerFilterChanged += (object a, EventArgs b) => page.DisplaySpeakers();

				// kick off our async pattern, we need to load our cache first and then finish the UX
				cache.BeginLoad(new UserContext(user), OnCacheLoaded, this);
			}
		}

		/// <summary>
		/// Returns true once the cache exists. An OfflineCacheException means the store is already
		/// open elsewhere; in that case the one-app window is shown and false is returned.
		/// </summary>
		private bool CreateCache()
		{
			try
			{
				// be sure we can only load ourselves once, this is a limitation right now
				string storeName = Application.Current.IsRunningOutOfBrowser ? "dataoob" : "data";

				// create our cache with the store we will read/write
				cache = new OfflineDataCache(storeName, service, true);
				return true;
			}
			catch (OfflineCacheException)
			{
				// show the user the app is open just once
				page.ctlOneApp.Text = "The application is already open out of browser or in another window or tab.\r\n" +
					"Only one instance of the application may be active at a time\r\n" +
					"\r\n" +
					"If you have closed the application in another window, you can click \"RETRY\" to reopen\r\n" +
					"the application here.\r\n" +
					"\r\n";
				page.ctlOneApp.ButtonText = "RETRY";
				page.ctlOneApp.ButtonVisibility = System.Windows.Visibility.Visible;
				page.ctlOneApp.PinVisibility = System.Windows.Visibility.Collapsed;
				page.ctlOneApp.Show();
			}
			return false;
		}

		/// <summary>
		/// Hides the window and retries LoadCache on a one-shot 100 ms timer that stops itself
		/// after its first tick. A failed retry shows the window again.
		/// </summary>
		private void AppOpenedWindowClosed(object sender, EventArgs e)
		{
			page.ctlOneApp.Visibility = System.Windows.Visibility.Collapsed;

			// deal with timing
			System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
			timer.Interval = TimeSpan.FromMilliseconds(100);
			timer.Tick += delegate
			{
				LoadCache();
				timer.Stop();
			};
			timer.Start();
		}

		/// <summary>
		/// Completes the asynchronous load started in LoadCache, then asks the service for its
		/// status before any sync begins.
		/// </summary>
		private void OnCacheLoaded(IAsyncResult result)
		{
			cache.EndLoad(result);

			// check whether the sync service is available
			statusController.CheckStatus(InitialStatusCheckComplete, null);
		}

		/// <summary>
		/// An error is treated as the service being unreachable: sync starts anyway, and a recheck
		/// is armed for when the cache comes online. A status other than AVAILABLE shows the error
		/// instead, and sync never starts. Each outcome is queued on the page's dispatcher.
		/// </summary>
		private void InitialStatusCheckComplete(StatusController controller, StatusCheckCompleteState state)
		{
			if (state.Error != null)
			{
				// try again
				cache.OnlineStatusChanged += OnlineStatusChangedForStatusCheck;

				// the status controller just times out if sync is down
				page.Dispatcher.BeginInvoke(StartSync);
			}
			else if (state.Status != "AVAILABLE")
			{
				page.Dispatcher.BeginInvoke(() => OnStatusError(state.Status));
			}
			else
			{
				page.Dispatcher.BeginInvoke(StartSync);
			}
		}

		/// <summary>
		/// Sync runs 3 seconds after local updates, and background sync runs every 60 to 119
		/// seconds, since Next(60) returns 0–59; a draw of 17 gives 77 seconds.
		/// </summary>
		private void StartSync()
		{
			RebindData();

			page.LookRelaxed();

			// turn on background sync
			cache.EnableSyncOnUpdate(TimeSpan.FromSeconds(3));
			cache.StartBackgroundSync(TimeSpan.FromSeconds(60 + new Random().Next(60)));
		}

		/// <summary>
		/// Attached only after a failed initial check; it rechecks each time the cache reports
		/// being online.
		/// </summary>
		void OnlineStatusChangedForStatusCheck(bool online)
		{
			if (online)
				statusController.CheckStatus(StatusCheckComplete, null);
		}

		/// <summary>
		/// After an error the handler stays attached to try again on the next online change. A
		/// successful check detaches it, and a status other than AVAILABLE also halts both kinds of
		/// sync.
		/// </summary>
		void StatusCheckComplete(StatusController controller, StatusCheckCompleteState state)
		{
			if (state.Error != null)
			{
				// assume the network has gone up an down
			}
			else
			{
				// no more faking it
				cache.OnlineStatusChanged -= OnlineStatusChangedForStatusCheck;

				// user needs to update
				if (state.Status != "AVAILABLE")
				{
					cache.StopBackgroundSync();
					cache.DisableSyncOnUpdate();
					page.Dispatcher.BeginInvoke(() => OnStatusError(state.Status));
				}
			}
		}

		/// <summary>
		/// Marks sync unavailable on every call. The dialog, the disabling of ForceSync and the
		/// rebind happen only the first time.
		/// </summary>
		void OnStatusError(string error)
		{
			page.SetSyncUnavailable();

			// show error once
			if (!notifiedSyncStatus)
			{
				page.ctlStatus.Text = error;
				page.ctlStatus.ButtonText = "OK";
				page.ctlStatus.PinVisibility = Visibility.Collapsed;

				syncEnabled = false;
				notifiedSyncStatus = true;

				page.ctlStatus.ButtonEvent +=
					delegate
					{ page.ctlStatus.Visibility = System.Windows.Visibility.Collapsed; };

				RebindData();
				page.ctlStatus.Show();
			}
		}

		#region Exposed Methods / Things The UX Should Do

		/// <summary>
		/// Acts only when the requested state differs from the stored selection, so repeated calls
		/// with the same value do nothing. The matching list is redrawn by type, and the page is
		/// marked dirty until the next sync.
		/// </summary>
		public void Subscribe(Guid sessionId, bool subscribe)
		{
			// add or remove this sessions as a selection if the state has changed
			var selection = cache.GetTable<DbScheduleItemSelection>("scheduleitemselection").Where(i => i.ScheduleItemID == sessionId).FirstOrDefault();
			if (selection == null && subscribe)
			{
				selection = new DbScheduleItemSelection();
				selection.ScheduleItemID = sessionId;
				cache.AddItem("scheduleitemselection", selection);

				var session = allSessions.Where(i => i.Id == sessionId).FirstOrDefault();
				session.Subscribed = true;
				page.DisplayMySessions();
				if (session.IsSeminar)
					page.DisplaySessions();
				else
					page.DisplayWorkshops();

				page.LookDirty();
			}
			else if (selection != null && !subscribe)
			{
				var session = allSessions.Where(i => i.Id == sessionId).FirstOrDefault();
				session.Subscribed = false;
				bool isSeminar = session.IsSeminar;

				selection.Delete();
				page.DisplayMySessions();
				if (isSeminar)
					page.DisplaySessions();
				else
					page.DisplayWorkshops();

				page.LookDirty();
			}
		}

		/// <summary>
		/// Records the expansion in expandedSessions so it survives RebindData; repeating the same
		/// request changes nothing.
		/// </summary>
		public void Expand(Guid sessionId, bool expand)
		{
			if (expand)
			{
				if (!expandedSessions.ContainsKey(sessionId))
				{
					expandedSessions.Add(sessionId, true);
					var session = allSessions.Where(i => i.Id == sessionId).FirstOrDefault();
					session.Expanded = true;
				}
			}
			else
			{
				if (expandedSessions.ContainsKey(sessionId))
				{
					expandedSessions.Remove(sessionId);
					var session = allSessions.Where(i => i.Id == sessionId).FirstOrDefault();
					session.Expanded = false;
				}
			}
		}

		/// <summary>
		/// Becomes a no-op once OnStatusError has cleared syncEnabled.
		/// </summary>
		public void ForceSync()
		{
			if (syncEnabled)
				cache.SyncChanges();
		}

		public PictureManager PictureManager
		{
			get
			{
				return pictureManager;
			}
		}

		/// <summary>
		/// Replaces both queries and redraws every list; it runs after each completed sync and when
		/// sync first starts.
		/// </summary>
		void RebindData()
		{
			// refresh our in-memory representation of our sessions
			allSessions = GetSessions();
			allSpeakers = GetSpeakers();

			// redisplay everything
			page.DisplayTags();
			page.DisplaySessions();
			page.DisplayWorkshops();
			page.DisplaySpeakers();
			page.DisplayMySessions();
		}

		#endregion

		#region Title Criteria Lists

		/// <summary>
		/// Skips items whose published time plus the offset is later than the moment this method
		/// ran. Subscribed is derived from the selection table. Speakers and tags come from joins
		/// through the relationship tables, and tags with an empty name are dropped.
		/// </summary>
		IEnumerable<Session> GetSessions()
		{
			DateTime now = DateTime.Now;

			// take each item and it's associated sessionlisting and join it together in our model
			var sessions = from item in cache.GetTable<DbScheduleItem>("scheduleitem")
						   where (item.PublishedDate + timeOffset) <= now
						   select new Session
						   {
							   Id = item.ScheduleItemID,
							   Title = item.Title,
							   Description = item.Body,
							   StartTime = item.StartTime + timeOffset,
							   EndTime = item.EndTime + timeOffset,
							   ModifiedDate = TimeZoneInfo.ConvertTime(item.ModifiedDate, TimeZoneInfo.Local),
							   Location = item.Location,
							   Expanded = expandedSessions.ContainsKey(item.ScheduleItemID),
							   Subscribed = cache.GetTable<DbScheduleItemSelection>("scheduleitemselection").Any(s => s.ScheduleItemID == item.ScheduleItemID),
							   Speakers = (from sessionIdSpeakerId in cache.GetTable<DbScheduleItemSpeakerRelationship>("scheduleitemspeakerrelationship")
										   join speaker in cache.GetTable<DbSpeaker>("speaker") on sessionIdSpeakerId.SpeakerID equals speaker.SpeakerID
										   where sessionIdSpeakerId.ScheduleItemID == item.ScheduleItemID
										   select new { sessionIdSpeakerId, speaker }).Select(a => new Speaker
										   {
											   Id = a.speaker.SpeakerID,
											   FirstName = a.speaker.SpeakerFirstName,
											   LastName = a.speaker.SpeakerLastName,
										   }),
							   Tags = (from sessionIdTagId in cache.GetTable<DbScheduleItemTagRelationship>("scheduleitemtagrelationship").Where(sessionIdTagId => sessionIdTagId.ScheduleItemID == item.ScheduleItemID)
									  join tag in cache.GetTable<DbTag>("tag") on sessionIdTagId.TagID equals tag.TagID
									  select new { sessionIdTagId, tag }).Where(a => !string.IsNullOrEmpty(a.tag._TagName)).Select(a => a.tag.TagName),
						   };

			return sessions;
		}

		/// <summary>
		/// Speakers are ordered by last name before projection.
		/// </summary>
		IEnumerable<Speaker> GetSpeakers()
		{
			var speakers = from item in cache.GetTable<DbSpeaker>("speaker").OrderBy(s => s.SpeakerLastName)
						   select new Speaker
						   {
							   Id = item.SpeakerID,
							   FirstName = item.SpeakerFirstName,
							   LastName = item.SpeakerLastName,
							   Bio = item.Bio,
						   };
			return speakers;
		}

		/// <summary>
		/// The dictionary acts as a set: seminars tagged {"Web","Data"} and {"Web"} yield "Data",
		/// "Web" once each, sorted.
		/// </summary>
		internal IEnumerable<string> GetSessionTags()
		{
			Dictionary<string, bool> tags = new Dictionary<string, bool>();
			foreach (var list in from s in allSessions
								 where s.IsSeminar
								 select s.Tags)
			{
				foreach (string t in list)
					tags[t] = true;
			}
			return from t in tags.Keys
				   orderby t
				   select t;
		}

		/// <summary>
		/// Same de-duplication and ordering as GetSessionTags, but over non-seminar sessions.
		/// </summary>
		internal IEnumerable<string> GetWorkshopTags()
		{
			Dictionary<string, bool> tags = new Dictionary<string, bool>();
			foreach (var list in from s in allSessions
								 where !s.IsSeminar
								 select s.Tags)
			{
				foreach (string t in list)
					tags[t] = true;
			}
			return from t in tags.Keys
				   orderby t
				   select t;
		}

		#endregion

		#region Floating Session Info

		internal void DisplayFloatingSession(Session session, MouseEventArgs e)
		{
			page.DisplayFloatingSession(session, e);
		}

		internal void ForceTag(string tag)
		{
			page.ctlMixInfo.SelectTag(tag);
		}

		/// <summary>
		/// Puts the speaker text into the search box of whichever list is visible; if neither is
		/// visible, nothing changes.
		/// </summary>
		internal void ForceSpeaker(string speaker)
		{
			if (page.ctlMixInfo.ctlSessions.Visibility == Visibility.Visible)
				page.ctlMixInfo.ctlSessionsSearch.Text = speaker;
			else if (page.ctlMixInfo.ctlWorkshops.Visibility == Visibility.Visible)
				page.ctlMixInfo.ctlWorkshopsSearch.Text = speaker;
		}

		#endregion

		/// <summary>
		/// The sender must be the LoginWindow. If its pin option is set and the app is not
		/// installed, an install is requested. The quota is raised only when it is below 10 MB; a
		/// refusal shows the storage prompt again rather than loading the cache. The local store is
		/// separate from the field and is disposed by the using block.
		/// </summary>
		private void IncreaseIsolatedStorage(object sender, RoutedEventArgs args)
		{
			LoginWindow window = (LoginWindow)sender;
			if (window.Pin && Application.Current.InstallState != InstallState.Installed)
				Application.Current.Install();

			using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
			{
				// set our amount of space up to 10mb
				int sizeNeeded = 10 * 1024 * 1024;
				bool gotQuota = (iso.Quota < sizeNeeded) ? iso.IncreaseQuotaTo(sizeNeeded) : true;
				if (gotQuota)
				{
					page.ctlLogin.Visibility = System.Windows.Visibility.Collapsed;
					LoadCache();
				}
				else
				{
					DisplayInitialWindow();
				}
			}
		}
	}
}
