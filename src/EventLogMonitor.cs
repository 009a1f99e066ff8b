using MELDEVIK.TorreTo.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;

namespace MELDEVIK.TorreTo
{
	internal static class EventLogMonitor
	{
		private static readonly string ApiLogUrl = Program.ApiBaseUrl + "/v1/Agent/Log";
		private const string BookmarkFile = "bookmarks.json";
		private static int SecondsBetweenBacklogUploads = 180;
		private static int SecondsBetweenRegularUploads = 5;
		private static long activeConfigVersion = 0;
		/// <summary>
		/// Volatile so the upload and waiting threads see a stop request without locking.
		/// </summary>
		private static volatile bool killSwitch = false;
		private static Thread uploadThread;
		private static Thread waitingThread;
		private static List<ActiveConfigEntry> watchers = new List<ActiveConfigEntry>();
		// Event ID definitions (range 4000-4010 for this area):
		private const int StartupEventId = 4000;
		private const int ShutdownEventId = 4001;
		private const int BookmarksLoadedFromDisk = 4002;
		private const int LoadDiskBookmarksError = 4003;
		private const int SaveDiskBookmarksError = 4004;
		private const int BadConfigEntryWarning = 4005;
		internal const int BadWatcherWarning = 4006;
		private const int UploadError = 4007;
		private const int UploadThrottled = 4008;
		private const int BadConfigEventLogNotFoundWarning = 4009;
		internal const int TemporaryEventLogNotFoundWarning = 4010;


		// Initializes the object so that it can begin the process of monitoring events upon the next call to Start.
		internal static void Initialize()
		{
			// Foreground thread, so the process stays alive until uploading exits.
			uploadThread = new Thread(UploadEntries) { IsBackground = false };
			waitingThread = new Thread(WaitToStart);
		}

		// Starts the event monitoring process.
		internal static void Start()
		{
			Helper.LogDebug("EventLogMonitor.Start: Preparing to monitor for events.");

			if (waitingThread == null)
			{
				throw new InvalidOperationException("Cannot run Start before Initialize.");
			}
			// A thread can be started only once, so a second Start without a new Initialize
			// throws.
			waitingThread.Start();
		}

		// Stops the event monitoring process.
		internal static void Stop(bool wait)
		{
			Helper.LogDebug("EventLogMonitor.Stop: Stopping the event monitoring process.");

			killSwitch = true;
			if (wait)
			{
				// Wait for the waiting thread to finish.
				if (waitingThread != null && waitingThread.IsAlive)
				{
					waitingThread.Join();
				}
				// Wait for the upload thread to finish.
				if (uploadThread != null && uploadThread.IsAlive)
				{
					uploadThread.Join();
				}
			}

			// Clear out current watchers.
			lock (ConfigMonitor.ConfigSync)
			{
				foreach (var watcher in watchers)
				{
					watcher.Dispose();
				}
				watchers.Clear();
			}
			Helper.LogDebug("EventLogMonitor.Stop: Event monitoring process has been stopped.");
		}

		// Applies the new configuration by creating and initializing new watchers (event queries).
		// Also cleans up unused watchers.
		private static void ConfigureWatchers()
		{
			lock (ConfigMonitor.ConfigSync)
			{
				if (activeConfigVersion == ConfigMonitor.Config.Version)
				{
					// Nothing to do.
					return;
				}

				// Update the configuration.
				UpdateSecondsBetweenUploads();

				// Load the saved bookmarks from disk.
				var bookmarks = new List<EventBookmarkModel>();
				// Disk bookmarks are read only on the first configuration; later configurations
				// keep bookmarks held by live watchers.
				if (watchers.Count == 0)
				{
					bookmarks = LoadBookmarks();
				}

				// Mark all existing watchers for cleanup.
				foreach (var watcher in watchers)
				{
					watcher.CleanUp = true;
				}

				// Update the existing watchers or create new ones.
				foreach (var query in ConfigMonitor.Config.EventQueries)
				{
					// A watcher is matched by both log name and query text, with ordinal
					// case-sensitive comparison.
					var existingWatcher = watchers.Where(w => string.Equals(w.EventLog, query.EventLog) && string.Equals(w.Query, query.Query)).FirstOrDefault();
					if (existingWatcher != null)
					{
						// The watcher still exists in the configuration so mark it for reuse.
						existingWatcher.CleanUp = false;
						if (existingWatcher.MaxQueueLength != query.MaxQueueLength)
						{
							existingWatcher.UpdateMaxQueueLength(query.MaxQueueLength);
						}
					}
					else
					{
						// Look for a saved bookmark from the previous time the service was running.
						var bookmark = bookmarks.Where(b => string.Equals(b.EventLog, query.EventLog) && string.Equals(b.Query, query.Query)).FirstOrDefault()?.Bookmark;

						// Create a new watcher for this entry.
						var newWatcher = new ActiveConfigEntry(query.EventLog, query.Query, bookmark, query.MaxQueueLength);
						watchers.Add(newWatcher);
					}
				}

				// Clean up watchers that aren't going to be used.
				foreach (var watcher in watchers.Where(w => w.CleanUp))
				{
					watcher.Dispose();
				}
				// Disposed watchers are dropped here so the list holds only live ones.
				watchers = watchers.Where(w => !w.CleanUp).ToList();

				// Set the active version to the new version used to keep things synchronized.
				activeConfigVersion = ConfigMonitor.Config.Version;
			}

			// Checked after releasing the lock; watchers are created but not started if shutdown
			// began meanwhile.
			if (killSwitch)
			{
				// Do not start watchers if a shutdown has been scheduled.
				return;
			}

			// Start watchers.
			StartWatchers();
		}

		// Loads the bookmarks from disk and returns a list of them.
		private static List<EventBookmarkModel> LoadBookmarks()
		{
			var bookmarks = new List<EventBookmarkModel>();
			var bookmarkFilePath = Path.Combine(TorreTo.ProgramDataPath, BookmarkFile);
			try
			{
				if (File.Exists(bookmarkFilePath))
				{
					bookmarks = JsonConvert.DeserializeObject<List<EventBookmarkModel>>(File.ReadAllText(bookmarkFilePath, System.Text.Encoding.UTF8));
					// A file containing only "null" deserializes to null, so an empty list
					// replaces it.
					if (bookmarks == null)
					{
						bookmarks = new List<EventBookmarkModel>();
					}
					Helper.LogInformation(BookmarksLoadedFromDisk, "Successfully loaded the previous bookmarks from disk.");
				}
			}
			catch (Exception ex)
			{
				Helper.LogError(LoadDiskBookmarksError, "There was an error loading the previous bookmarks from disk.\r\n\r\nError: " + ex.ToString());
			}
			return bookmarks;
		}

		// Deletes the saved bookmarks.
		internal static void ResetBookmarks()
		{
			var bookmarkFilePath = Path.Combine(TorreTo.ProgramDataPath, BookmarkFile);
			if (File.Exists(bookmarkFilePath))
			{
				File.Delete(bookmarkFilePath);
			}
		}

		// Saves the bookmarks to a file on disk so that we can revisit the same bookmark when the service is stopped or updated and restarted.
		private static void SaveBookmarks()
		{
			var bookmarkFilePath = Path.Combine(TorreTo.ProgramDataPath, BookmarkFile);
			// Watchers that have not yet uploaded anything are left out, so their saved position
			// from a previous run is lost at the next save.
			var bookmarks = watchers.Where(w => w.CurrentBookmark != null).Select(w => new EventBookmarkModel { Bookmark = w.CurrentBookmark, EventLog = w.EventLog, Query = w.Query }).ToList();
			try
			{
				File.WriteAllText(bookmarkFilePath, JsonConvert.SerializeObject(bookmarks), System.Text.Encoding.UTF8);
			}
			catch (Exception ex)
			{
				Helper.LogError(SaveDiskBookmarksError, "There was an error saving the current bookmarks to disk.\r\n\r\nError: " + ex.ToString());
			}
		}

		// Sends an event entry to the server.
		private static HttpResponseMessage SendEntryToServer(EventEntryModel entry)
		{
			using (var httpClient = Helper.GetHttpClient())
			{
				var httpContent = new StringContent(JsonConvert.SerializeObject(entry), System.Text.Encoding.UTF8, Program.JsonMediaType);

				// Blocks on the async call; failures arrive wrapped in AggregateException, which
				// the upload loop catches.
				return httpClient.PostAsync(ApiLogUrl, httpContent).Result;
			}
		}

		// Starts the watchers in the watchers list.
		private static void StartWatchers()
		{
			foreach (var watcher in watchers)
			{
				// Watchers that failed once are never retried until the service restarts.
				if (!watcher.ErrorState)
				{
					try
					{
						// Start the watch.
						watcher.Watcher.Enabled = true;
					}
					catch (EventLogNotFoundException elnfex)
					{
						// Do not log as an error.
						watcher.ErrorState = true; // do not retry starting this watcher
						Helper.LogWarning(BadConfigEventLogNotFoundWarning, "The configuration requested an event log be monitored that does not exist on this machine." +
								"\r\n\r\nEvent log: " + watcher.EventLog + "\r\nException: " + elnfex.Message);
					}
					catch (Exception ex)
					{
						watcher.ErrorState = true;
						Helper.LogWarning(BadConfigEntryWarning, $"There was a problem starting a watcher. It will be disabled until the next time the service starts." +
								$"\r\n\r\nEvent log: {watcher.EventLog}\r\nQuery    : {watcher.Query}\r\nException: {ex}");
					}
				}
			}
		}

		// Updates the interval to wait between uploads. Two intervals are loaded and adjusted to ensure they are not out of bounds. A regular interval
		// and a second interval for when the server is complaining about something. This second interval is used to reduce the number of requests being
		// made against the server to give it a chance to save the event data it was sent without being overrun.
		private static void UpdateSecondsBetweenUploads()
		{
			// Regular adjustment.
			if (ConfigMonitor.Config.SecondsBetweenEventUploads >= 1 && ConfigMonitor.Config.SecondsBetweenEventUploads <= 43200)
			{
				SecondsBetweenRegularUploads = ConfigMonitor.Config.SecondsBetweenEventUploads;
			}
			else
			{
				SecondsBetweenRegularUploads = 5;
			}

			// Backlog adjustment.
			if (ConfigMonitor.Config.SecondsBetweenEventBacklogUploads > SecondsBetweenRegularUploads && ConfigMonitor.Config.SecondsBetweenEventBacklogUploads <= 86400)
			{
				SecondsBetweenBacklogUploads = ConfigMonitor.Config.SecondsBetweenEventBacklogUploads;
			}
			else
			{
				SecondsBetweenBacklogUploads = 180;
			}
		}

		// Takes queued event log entries and sends them to the server.
		private static void UploadEntries()
		{
			while (!killSwitch)
			{
				// Waits, polling once a second, until any network interface reports being up.
				while (!killSwitch)
				{
					// Try to ensure we can reach the Internet.
					if (NetworkInterface.GetIsNetworkAvailable())
					{
						break;
					}
					// Wait a second before trying again.
					Thread.Sleep(1000);
				}
				if (killSwitch)
				{
					break;
				}

				// Calculate the wait time for the next periodic event log upload.
				var nextIterationTime = DateTimeOffset.Now.AddSeconds(SecondsBetweenRegularUploads);

				var bookmarksChanged = false;
				var serverError = false;
				// Enumerated without the config lock; ConfigureWatchers replaces the list rather
				// than changing it, and it runs on this same thread below.
				foreach (var watcher in watchers)
				{
					if (killSwitch || serverError)
					{
						break;
					}
					while (!killSwitch && !watcher.Queue.IsEmpty)
					{
						if (killSwitch)
						{
							break;
						}
						// Peek before dequeue so an entry leaves the queue only after the server
						// accepts it; a failure retries the same entry next pass.
						if (watcher.Queue.TryPeek(out EventRecordQueueEntry queueEntry))
						{
							try
							{
								var response = SendEntryToServer(queueEntry.Entry);
								if (response.IsSuccessStatusCode)
								{
									// The bookmark advances with each accepted entry, so a restart
									// resumes after the last uploaded event.
									watcher.CurrentBookmark = queueEntry.Bookmark;
									watcher.Queue.TryDequeue(out queueEntry);
									bookmarksChanged = true;
								}
								else
								{
									// 429 and 503 are logged as warnings rather than errors, but
									// both back off for the backlog interval.
									if (response.StatusCode == Helper.TooManyRequests || response.StatusCode == HttpStatusCode.ServiceUnavailable)
									{
										Helper.LogWarning(UploadThrottled, $"The server has requested we throttle our requests. Next attempt will be made in {SecondsBetweenBacklogUploads} seconds.");
										nextIterationTime = DateTimeOffset.Now.AddSeconds(SecondsBetweenBacklogUploads);
										// Ends uploading for all remaining watchers this pass, not
										// just the current one.
										serverError = true;
										break;
									}
									Helper.LogError(UploadError, $"There was a problem uploading an event to the server. Next attempt will be made in {SecondsBetweenBacklogUploads} seconds." +
											$"\r\n\r\nStatus code: {response.StatusCode}");
									nextIterationTime = DateTimeOffset.Now.AddSeconds(SecondsBetweenBacklogUploads);
									serverError = true;
									break;
								}
							}
							catch (AggregateException ex)
							{
								Helper.LogError(UploadError, $"There was a problem uploading an event to the server. Next attempt will be made in {SecondsBetweenBacklogUploads} seconds." +
										$"\r\n\r\nError: {ex.InnerException}");
								nextIterationTime = DateTimeOffset.Now.AddSeconds(SecondsBetweenBacklogUploads);
								serverError = true;
								break;
							}
							catch (Exception ex)
							{
								Helper.LogError(UploadError, $"There was a problem uploading an event to the server. Next attempt will be made in {SecondsBetweenBacklogUploads} seconds." +
										$"\r\n\r\nError: {ex}");
								nextIterationTime = DateTimeOffset.Now.AddSeconds(SecondsBetweenBacklogUploads);
								serverError = true;
								break;
							}
						}
					}

					// Reinitialize the watcher if needed.
					if (watcher.ExceededQueueLength && watcher.Queue.IsEmpty)
					{
						watcher.ResetExceededQueueLengthState();
					}
					else if (watcher.ReinitializeWatcher)
					{
						watcher.ReinitializeWatcherIfNeeded();
					}
				}

				// Written once per pass rather than after every entry.
				if (bookmarksChanged)
				{
					SaveBookmarks();
				}

				if (killSwitch)
				{
					break;
				}

				// Compare current and active configurations to see if any changes were made that require us to reconfigure the tool.
				if (activeConfigVersion != ConfigMonitor.Config.Version)
				{
					// Applied on this thread between passes, so watchers never change mid-upload.
					ConfigureWatchers();
				}

				// Sleep until it's time to do another periodic pull.
				while (!killSwitch && nextIterationTime > DateTimeOffset.Now)
				{
					if (killSwitch)
					{
						break;
					}
					Thread.Sleep(1000);
				}
			}
		}

		// Keeps waiting to start monitoring Windows events until we are shut down or the configuration has been loaded.
		private static void WaitToStart()
		{
			// Polls every second; a stop request ends the wait without configuring anything.
			while (!ConfigMonitor.ConfigLoaded)
			{
				if (killSwitch)
				{
					break;
				}
				Thread.Sleep(1000);
			}

			if (!killSwitch)
			{
				// Configure the watchers based on the current configuration.
				ConfigureWatchers();

				// Start monitoring and uploading.
				uploadThread.Start();
			}
		}
	}
}
