using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MELDEVIK.TorreTo.Tests
{
	/// <summary>
	/// Runs the agent as a service twice against the stand-in server: the first run registers, fetches the
	/// configuration and forwards a record, and is stopped while the server has yet to answer that upload;
	/// the second starts from what the first stored.
	/// </summary>
	public sealed class ServiceRuns : IDisposable
	{
		/// <summary>
		/// The Application query keeps only TorreTo.Tests records at Level 2 or 3, so the
		/// Information record (Level 4) is left out. NoSuchLog gives the agent a log that does not
		/// exist.
		/// </summary>
		public const string Config = @"{
			""Version"": 1, ""MinutesBetweenConfigChecks"": 1, ""SecondsBetweenEventUploads"": 1, ""SecondsBetweenEventBacklogUploads"": 30,
			""ClearRegistrationOnNameChange"": false,
			""EventQueries"": [
				{ ""EventLog"": ""NoSuchLog"", ""Query"": ""*"", ""MaxQueueLength"": 100 },
				{ ""EventLog"": ""Application"", ""Query"": ""*[System[Provider[@Name='TorreTo.Tests'] and (Level=2 or Level=3)]]"", ""MaxQueueLength"": 100 }
			] }";

		public readonly Sandbox Sandbox = new Sandbox(Config);
		public readonly string[] FirstRun;
		public readonly string[] SecondRun;
		public readonly string ClientId;
		public readonly string SavedConfig;
		public readonly bool BookmarksSaved;

		public ServiceRuns()
		{
			Sandbox.StartService();
			// The wait ends once the agent has saved the configuration it fetched, which follows
			// registration.
			Sandbox.WaitFor(() => File.Exists(Sandbox.DataFile("config.json")));
			// The server is paused, so the upload hangs until it resumes, after the stop has begun.
			Sandbox.SignalApi("STOP");
			Sandbox.UseEventLog();
			EventLog.WriteEntry("TorreTo.Tests", "ignored record", EventLogEntryType.Information, 7);
			EventLog.WriteEntry("TorreTo.Tests", "forwarded record", EventLogEntryType.Error, 7);
			// Three seconds is enough for several 500 ms polls and one-second upload rounds, so
			// the error record is already being sent to the paused server.
			Thread.Sleep(3000);
			// The server resumes three seconds after the TERM, so the hanging upload is answered
			// while the service is shutting down.
			using (new Timer(state => Sandbox.SignalApi("CONT"), null, 3000, Timeout.Infinite))
			{
				Sandbox.StopService();
			}
			FirstRun = Sandbox.Requests("POST");
			ClientId = Sandbox.GetRegistryValue("ClientID");
			SavedConfig = File.Exists(Sandbox.DataFile("config.json")) ? File.ReadAllText(Sandbox.DataFile("config.json")) : "";
			BookmarksSaved = File.Exists(Sandbox.DataFile("bookmarks.json"));

			Sandbox.UseEventLog();
			// A Warning is Level 3, so the query selects it. It can reach the server only if the
			// second run starts reading from the bookmark the first run saved.
			EventLog.WriteEntry("TorreTo.Tests", "record while stopped", EventLogEntryType.Warning, 7);
			Sandbox.StartService();
			Sandbox.WaitFor(() => Sandbox.Requests("record while stopped").Any());
			Sandbox.StopService();
			// The request list keeps growing across both runs, so skipping the first run's count
			// leaves only the second run's POSTs.
			SecondRun = Sandbox.Requests("POST").Skip(FirstRun.Length).ToArray();
		}

		public void Dispose() => Sandbox.Dispose();
	}

	public class AgentTests : IClassFixture<ServiceRuns>
	{
		private readonly ServiceRuns runs;

		public AgentTests(ServiceRuns runs)
		{
			this.runs = runs;
		}

		[Fact]
		public void ServiceStartsAndStopsOnTerm()
		{
			var events = runs.Sandbox.ApplicationLog().Where(e => e.Source == "TorreTo").Select(e => e.InstanceId).ToList();
			Assert.Contains(1000L, events);
			// There are two TERM stops, and exactly two 1001 events are required.
			Assert.Equal(2, events.Count(id => id == 1001L));
		}

		[Fact]
		public void RegistrationStoresTheIdTheServerHandedOut()
		{
			var register = Assert.Single(runs.FirstRun, r => r.StartsWith("POST /v1/Agent/Register 200"));
			Assert.Contains("\"ClientName\":\"" + Environment.MachineName + "\"", register);
			Assert.NotEqual(Guid.Empty, Guid.Parse(runs.ClientId));
			// Guid.Parse and then ToString turn the stored id into the lowercase, hyphenated form
			// that the JSON body is expected to contain.
			Assert.All(runs.FirstRun.Where(r => !r.Contains("/Register")), r => Assert.Contains("\"ClientId\":\"" + Guid.Parse(runs.ClientId) + "\"", r));
		}

		[Fact]
		public void ConfigurationIsFetchedAndSaved()
		{
			Assert.Contains(runs.FirstRun, r => r.StartsWith("POST /v1/Agent/Config 200"));
			// The served text has a space after the colon and this pattern does not, so what is
			// checked is the agent's own serialized copy.
			Assert.Contains("\"Version\":1", runs.SavedConfig);
		}

		[Fact]
		public void SelectedRecordsAreForwardedWithTheClientId()
		{
			// Single means the Information record was not sent and the error record was sent only
			// once, even though the stop came during its upload.
			var forwarded = Assert.Single(runs.FirstRun, r => r.StartsWith("POST /v1/Agent/Log 200"));
			Assert.Contains("\"Description\":\"forwarded record", forwarded);
			// The quotes are escaped because the event XML travels inside a JSON string.
			Assert.Contains("<Provider Name=\\\"TorreTo.Tests\\\" />", forwarded);
			Assert.Contains("\"ClientId\":\"" + Guid.Parse(runs.ClientId) + "\"", forwarded);
		}

		[Fact]
		public void SecondStartKeepsRegistrationConfigAndBookmark()
		{
			Assert.True(runs.BookmarksSaved);
			Assert.DoesNotContain(runs.SecondRun, r => r.Contains("/Register"));
			// A 304 means the ConfigVersion the agent sent equals the served Version, 1, so the
			// stored configuration was reused.
			Assert.Contains(runs.SecondRun, r => r.StartsWith("POST /v1/Agent/Config 304"));
			// Only one Log request is allowed, so the record the first run already forwarded is
			// not sent again.
			var forwarded = Assert.Single(runs.SecondRun, r => r.Contains("/v1/Agent/Log"));
			Assert.Contains("record while stopped", forwarded);
		}

		[Fact]
		public void MissingLogIsSkippedWhileTheOtherWatchersGoOn()
		{
			Assert.Contains(runs.Sandbox.ApplicationLog(), e => e.InstanceId == 4009 && e.Message.Contains("Event log: NoSuchLog"));
			Assert.Contains(runs.FirstRun, r => r.Contains("forwarded record"));
		}

		[Fact]
		public void ChangedMachineSidOrNameRegistersAgain()
		{
			var sandbox = runs.Sandbox;
			// Sets one registry value and the ClearRegistrationOnNameChange flag, runs the console
			// agent until a Config request appears after the earlier ones, and then reports
			// whether a Register request came in that window.
			Func<string, string, string, bool> registersAgain = (valueName, value, clearOnNameChange) =>
			{
				var before = sandbox.Requests("POST").Length;
				sandbox.SetRegistryValue(valueName, "string", value);
				sandbox.SetRegistryValue("ClearRegistrationOnNameChange", "int", clearOnNameChange);
				// Configuration is asked for only once the registration is settled.
				Assert.True(sandbox.RunConsoleUntil(() => sandbox.Requests("POST").Skip(before).Any(r => r.Contains("/Config"))));
				return sandbox.Requests("POST").Skip(before).Any(r => r.Contains("/Register"));
			};

			var clientId = sandbox.GetRegistryValue("ClientID");
			// A changed SID leads to registration even with the flag at 0. The client id changes,
			// and the stored SID is rewritten.
			Assert.True(registersAgain("MachineSID", "S-1-5-21-1-2-3", "0"));
			Assert.NotEqual(clientId, sandbox.GetRegistryValue("ClientID"));
			Assert.NotEqual("S-1-5-21-1-2-3", sandbox.GetRegistryValue("MachineSID"));
			Assert.True(registersAgain("ClientName", "another-name", "1"));
			// The same differing name with the flag at 0 gives no registration.
			Assert.False(registersAgain("ClientName", "another-name", "0"));
		}
	}

	public class ConsoleTests
	{
		[Fact]
		public void ConsoleModeStartsAndRegisters()
		{
			using (var sandbox = new Sandbox(ServiceRuns.Config))
			{
				Assert.True(sandbox.RunConsoleUntil(() => sandbox.Requests("/v1/Agent/Register 200").Any()));
			}
		}

		[Fact]
		public void MessagesGoToTheEventLogElseToTheLogFile()
		{
			using (var sandbox = new Sandbox(ServiceRuns.Config))
			{
				Assert.True(sandbox.RunConsoleUntil(() => sandbox.ApplicationLog().Any(e => e.Source == "TorreTo" && e.InstanceId == 1000)));
			}
			using (var sandbox = new Sandbox(ServiceRuns.Config))
			{
				// A file where the event log folder should be makes every write to the event log fail.
				File.WriteAllText(Path.Combine(sandbox.HostDir, "eventlog"), "");
				var logFile = Path.Combine(sandbox.TempDir, "TorreTo.log");
				// With the event log unwritable, messages go to TorreTo.log under the sandbox's
				// TMPDIR.
				Assert.True(sandbox.RunConsoleUntil(() => File.Exists(logFile) && File.ReadAllText(logFile).Contains("Service initialization completed.")));
			}
		}
	}
}
