/*
 * Keeps a client configuration in sync with a server once the device is registered. Initialize
 * creates two threads, and Start runs the first one, which polls DeviceRegistrar.DeviceRegistered
 * once a second, then loads the last saved configuration from disk and starts the polling thread.
 * Each polling cycle posts the registration id, the current config version and, when needed,
 * client details and IP addresses. A successful reply replaces Config under ConfigSync, resets the
 * check interval and saves to disk. Stop sets a shared kill switch that every sleep loop checks
 * between one-second sleeps.
 */
using MELDEVIK.TorreTo.Models;

using Newtonsoft.Json;

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace MELDEVIK.TorreTo
{
	internal static class ConfigMonitor
	{
		#region Private Fields

		private static readonly string ApiConfigUrl = Program.ApiBaseUrl + @"/v1/Agent/Config";
		private const string ConfigFile = @"config.json";
		private const int MaxAttemptsBeforeLoggingFailure = 5;
		private const int SecondsBetweenAttempts = 30;

		/// <summary>
		/// Starts at 60 seconds, and UpdateSecondsBetweenConfigChecks replaces it after each disk
		/// or server load.
		/// </summary>
		private static int SecondsBetweenConfigChecks = 1 * 60;
		private static Thread configThread;
		/// <summary>
		/// Addresses the server last accepted; each cycle compares against it so the list is posted
		/// only when the set changes.
		/// </summary>
		private static List<string> ipAddressesLastSent = new List<string>();
		private static bool killSwitch = false;
		private const int ConfigLoadedFromApi = 3004;
		private const int ConfigLoadedFromDisk = 3002;
		private const int LoadApiConfigError = 3005;
		private const int LoadDiskConfigError = 3003;
		/// <summary>
		/// Client details are posted on each cycle until the server first answers with success or
		/// 304, then never again.
		/// </summary>
		private static bool sendClientDetails = true;
		private const int ShutdownEventId = 3001;
		private const int StartupEventId = 3000;
		private static Thread waitingThread;

		#endregion Private Fields
		#region Internal Properties
		/// <summary>
		/// Set true only after a disk or server load; until then Config may be null, and readers
		/// should lock ConfigSync when touching Config.
		/// </summary>
		internal static volatile bool ConfigLoaded = false;
		internal static object ConfigSync = new object();
		internal static ClientConfigModel Config;
		#endregion Internal Properties
		
		#region Internal Methods

		/// <summary>
		/// Must run before Start; the threads are only created here, and a Thread can be started
		/// once, so Start works once per Initialize.
		/// </summary>
		internal static void Initialize()
		{
			waitingThread = new Thread(WaitToStart);
			configThread = new Thread(UpdateConfig);
		}

		internal static void Start()
		{
			Helper.LogDebug(@"ConfigMonitor.Start: Preparing to monitor for config changes.");

			if (waitingThread == null)
			{
				throw new InvalidOperationException("Cannot run Start before Initialize.");
			}

			waitingThread.Start();
		}

		/// <summary>
		/// The killSwitch is polled about once a second, so a wait can last up to a second plus any
		/// HTTP call in progress. Every thread still alive is joined, sleeping or not.
		/// </summary>
		internal static void Stop(bool wait)
		{
			Helper.LogDebug(@"ConfigMonitor.Stop: Stopping the config update process.");
			killSwitch = true;

			if (wait && ((waitingThread != null) && waitingThread.IsAlive))
			{
				waitingThread.Join();
			}
			if (wait && ((configThread != null) && configThread.IsAlive))
			{
				configThread.Join();
			}
			Helper.LogDebug(@"ConfigMonitor.Stop: Config update process has been stopped.");
		}

		#endregion Internal Methods

		#region Private Methods

		private static void LoadConfig()
		{
			string configFile = Path.Combine(TorreTo.ProgramDataPath, ConfigFile);

			try
			{
				if (File.Exists(configFile))
				{
					lock (ConfigSync)
					{
						// An empty file deserializes to null, which is replaced by a default model
						// below.
						Config = JsonConvert.DeserializeObject<ClientConfigModel>(File.ReadAllText(configFile, UnicodeEncoding.UTF8));
						if (Config == null)
						{
							Config = new ClientConfigModel();
						}
						// A file saved by another client version has its version reset to 0, so
						// the next request reports version 0 instead of the stored one.
						if (Config.ClientVersion != Helper.GetClientVersion())
						{
							Config.Version = 0;
						}
						ConfigLoaded = true;
					}
					UpdateSecondsBetweenConfigChecks();
					Helper.LogInformation(ConfigLoadedFromDisk, "Successfully loaded the previous configuration from disk.");
				}
			}
			catch (Exception ex)
			{
				// Failures are logged and swallowed, leaving Config as it was, which is null on a
				// first run.
				Helper.LogError(LoadDiskConfigError, @"There was an error loading the previous configuration from disk." + "\r\n\r\nError: " + ex.ToString());
			}
		}

		private static void SaveConfig()
		{
			// Overwrites the whole file; an exception here reaches UpdateConfig's catch and counts
			// as a failed attempt.
			File.WriteAllText(Path.Combine(TorreTo.ProgramDataPath, ConfigFile), JsonConvert.SerializeObject(Config), UnicodeEncoding.UTF8);
		}

		private static void UpdateConfig()
		{
			// Counts down on failures: five failures are retried quietly at 30-second spacing, the
			// sixth (attempts at 0) is logged and the count resets to 5.
			int attempts = MaxAttemptsBeforeLoggingFailure;

			while (!killSwitch)
			{
				if (!killSwitch)
				{
					while (!NetworkInterface.GetIsNetworkAvailable())
					{
						if (killSwitch)
							break;
						Thread.Sleep(1 * 1000);
					}
				}
				// The interval is measured from the start of the cycle, so time spent on the
				// request counts against it.
				DateTimeOffset nextCheck = DateTime.Now.AddSeconds(SecondsBetweenConfigChecks);

				Helper.LogDebug(@"ConfigMonitor.UpdateConfig: Checking for a new configuration.");
				try
				{
					using (var httpClient = Helper.GetHttpClient())
					{
						var clientConfigRequestModel = new ClientConfigRequestModel
						{
							ClientId = DeviceRegistrar.RegistrationId,
							ConfigVersion = Config?.Version,
						};

						if (sendClientDetails)
						{
							clientConfigRequestModel.ClientDetails = DeviceRegistrar.GetClientDetails();
						}

						var ipAddresses = Helper.GetIPAddresses();
						// Sends the list when counts differ or either side has an address the
						// other lacks, e.g. [a,b] against [a,c] has equal counts but b is missing.
						if (ipAddresses.Count != ipAddressesLastSent.Count || ipAddresses.Except(ipAddressesLastSent).Count() > 0 || ipAddressesLastSent.Except(ipAddresses).Count() > 0)
						{
							clientConfigRequestModel.IPAddresses = ipAddresses;
						}

						StringContent content = new StringContent(JsonConvert.SerializeObject(clientConfigRequestModel), Encoding.UTF8, Program.JsonMediaType);
						// Blocking on Result wraps network failures in AggregateException, which
						// is handled separately below.
						var postResult = httpClient.PostAsync(ApiConfigUrl, content).Result;

						if (postResult.IsSuccessStatusCode)
						{
							var postResultContent = postResult.Content.ReadAsStringAsync().Result;

							lock (ConfigSync)
							{
								Config = JsonConvert.DeserializeObject<ClientConfigModel>(postResultContent);
								// Stamping the current client version keeps LoadConfig from
								// resetting the saved version to 0 on the next start.
								Config.ClientVersion = Helper.GetClientVersion();
								DeviceRegistrar.SetClearRegistrationOnNameChange(Config.ClearRegistrationOnNameChange);
								ConfigLoaded = true;
							}
							UpdateSecondsBetweenConfigChecks();
							Helper.LogInformation(ConfigLoadedFromApi, string.Format(@"The latest configuration has been downloaded from the server." + "\r\n\r\nVersion: {0}", Config.Version));
							sendClientDetails = false;
							if (clientConfigRequestModel.IPAddresses != null)
							{
								// Only remembered when actually sent, so an unchanged list keeps
								// the earlier comparison base.
								ipAddressesLastSent = ipAddresses;
							}
							SaveConfig();
						}
						else if (postResult.StatusCode == System.Net.HttpStatusCode.NotModified)
						{
							sendClientDetails = false;
							Helper.LogDebug(@"ConfigMonitor.UpdateConfig: Configuration has not changed.");
						}
						else
						{
							Helper.LogError(LoadApiConfigError, string.Format(@"Unable to get the configuration from the server." + "\r\n\r\nStatus code: {0}", postResult.StatusCode));
						}
						// Any completed response, including an error status, resets the failure
						// count.
						attempts = MaxAttemptsBeforeLoggingFailure;
					}
				}
				catch (AggregateException aex)
				{
					if (attempts <= 0)
					{
						Helper.LogError(LoadApiConfigError, string.Format(@"Unable to get the configuration from the server." + "\r\n\r\nError: {0}", aex.InnerException));
						attempts = MaxAttemptsBeforeLoggingFailure;
					}
					else
					{
						attempts--;
						// A failed attempt retries after 30 seconds instead of the full check
						// interval.
						nextCheck = DateTime.Now.AddSeconds(SecondsBetweenAttempts);
					}
				}
				catch (Exception ex)
				{
					if (attempts <= 0)
					{
						Helper.LogError(LoadApiConfigError, @"Unable to get the configuration from the server." + "\r\n\r\nError: " + ex.ToString());
						attempts = MaxAttemptsBeforeLoggingFailure;
					}
					else
					{
						attempts--;
						nextCheck = DateTime.Now.AddSeconds(SecondsBetweenAttempts);
					}
				}
				// One-second steps let Stop take effect within about a second.
				while (nextCheck > DateTime.Now && !killSwitch)
				{
					Thread.Sleep(1 * 1000);
				}
			}
		}

		private static void UpdateSecondsBetweenConfigChecks()
		{
			// Accepts 1 to 1440 minutes, e.g. 15 becomes 900 seconds; 0, 2000 or a null Config
			// fall back to 300 seconds.
			if (Config != null && Config.MinutesBetweenConfigChecks >= 1 && Config.MinutesBetweenConfigChecks <= 1440)
			{
				SecondsBetweenConfigChecks = Config.MinutesBetweenConfigChecks * 60;
			}
			else
			{
				SecondsBetweenConfigChecks = 5 * 60;
			}
		}

		private static void WaitToStart()
		{
			while (!DeviceRegistrar.DeviceRegistered)
			{
				if (killSwitch)
					break;
				Thread.Sleep(1 * 1000);
			}
			// If the kill switch ends the wait, neither the disk load nor the polling thread runs.
			if (!killSwitch)
			{
				LoadConfig();
				configThread.Start();
			}
		}

		#endregion Private Methods
	}
}
