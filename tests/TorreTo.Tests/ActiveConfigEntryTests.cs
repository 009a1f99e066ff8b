/*
 * Tests ActiveConfigEntry against the sandbox's local event log, written to directly from the test
 * process. One test fills a watcher past its queue limit, drains the queue the way the upload loop
 * does, and checks that a reset reads the dropped records again from the saved bookmark. The other
 * test deletes the watched log and checks that retries keep being scheduled until the log returns.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace MELDEVIK.TorreTo.Tests
{
	public class ActiveConfigEntryTests
	{
		[Fact]
		public void QueueLimitDropsRecordsUntilResetReadsThemAgainFromTheBookmark()
		{
			using (var sandbox = new Sandbox(ServiceRuns.Config))
			{
				sandbox.UseEventLog();
				for (var i = 1; i <= 12; i++)
				{
					EventLog.WriteEntry("TorreTo.Tests", "record " + i, EventLogEntryType.Information, 7);
				}
				// A limit of 9 is asserted to come back as 10000, so a limit this small is
				// replaced rather than used.
				using (var small = new ActiveConfigEntry("Application", "*", null, 9))
				{
					Assert.Equal(10000, small.MaxQueueLength);
				}

				// The query keeps only this test's source, so other Application records do not
				// count toward the limit of 10.
				using (var entry = new ActiveConfigEntry("Application", "*[System[Provider[@Name='TorreTo.Tests']]]", null, 10))
				{
					entry.Watcher.Enabled = true;
					Assert.True(Sandbox.WaitFor(() => entry.ExceededQueueLength));
					// Twelve records against a limit of 10 leave exactly 10 queued, so records 11
					// and 12 were dropped.
					Assert.Equal(10, entry.Queue.Count);
					// Drained as the upload loop does: each accepted entry advances the bookmark.
					while (entry.Queue.TryDequeue(out EventRecordQueueEntry sent))
					{
						entry.CurrentBookmark = sent.Bookmark;
					}
					// After the drain the bookmark is at record 10; record 13 is also dropped
					// because the exceeded flag is still set.
					EventLog.WriteEntry("TorreTo.Tests", "record 13", EventLogEntryType.Information, 7);
					Thread.Sleep(1500);
					Assert.True(entry.ExceededQueueLength);
					Assert.True(entry.Queue.IsEmpty);

					// The reset reads again from the bookmark at record 10, so records 11, 12 and
					// 13 come back: three entries.
					entry.ResetExceededQueueLengthState();
					Assert.True(Sandbox.WaitFor(() => entry.Queue.Count == 3));
					Assert.Equal(new[] { "record 11", "record 12", "record 13" }, entry.Queue.Select(q => q.Entry.Description.Trim()));
				}
			}
		}

		[Fact]
		public void VanishedLogIsRetriedUntilItIsBack()
		{
			using (var sandbox = new Sandbox(ServiceRuns.Config))
			{
				sandbox.UseEventLog();
				EventLog.CreateEventSource("TorreTo.Vanishing", "Vanishing");
				using (var entry = new ActiveConfigEntry("Vanishing", "*", null, 10))
				{
					entry.Watcher.Enabled = true;
					// Deleting the log makes the watcher's next poll report
					// EventLogNotFoundException, and the entry is expected to set
					// ReinitializeWatcher.
					EventLog.Delete("Vanishing");
					Assert.True(Sandbox.WaitFor(() => entry.ReinitializeWatcher));
					// The five minutes are up while the log is still missing: another retry is set.
					entry.ReinitializeWatcherAfter = DateTimeOffset.MinValue;
					entry.ReinitializeWatcherIfNeeded();
					Assert.True(entry.ReinitializeWatcher && entry.ReinitializeWatcherAfter > DateTimeOffset.Now);

					EventLog.CreateEventSource("TorreTo.Vanishing", "Vanishing");
					EventLog.WriteEntry("TorreTo.Vanishing", "back again");
					// The log exists again, and the due time is pushed into the past so that the
					// retry runs at once.
					entry.ReinitializeWatcherAfter = DateTimeOffset.MinValue;
					entry.ReinitializeWatcherIfNeeded();
					Assert.True(Sandbox.WaitFor(() => entry.Queue.Any(q => q.Entry.Description.Trim() == "back again")));
				}
			}
		}
	}
}
