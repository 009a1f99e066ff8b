/*
 * Registers the machine with a server and keeps the resulting client id in the current user's
 * registry. Start compares the machine's account-domain SID, the stored SID, the stored client id
 * and, when enabled, the stored host name. If all match it sets RegistrationId and
 * DeviceRegistered at once; otherwise a background thread posts client details every five minutes
 * until the server accepts them. On success the thread writes SID, id and name to the registry and
 * then sets DeviceRegistered, which ConfigMonitor polls before it starts. Stop sets a kill switch
 * the thread checks once a second.
 */
using MELDEVIK.TorreTo.Models;

using Microsoft.Win32;

using Newtonsoft.Json;

using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.DirectoryServices;
using System.Security.Principal;
using System.Management;

namespace MELDEVIK.TorreTo
{
	internal class DeviceRegistrar
	{
		#region Private Fields

		private static readonly string ApiRegistrationUrl = Program.ApiBaseUrl + @"/v1/Agent/Register";
		private const string ClearRegistrationOnNameChangeKey = @"ClearRegistrationOnNameChange";
		private const string ClientIdKey = @"ClientID";
		private const string ClientNameKey = @"ClientName";
		private const string MachineSidKey = @"MachineSID";
		private const string RegistryPath = @"SOFTWARE\State of South Dakota\Reporting Agent";
		private const string WindowsVersionRegistryPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
		private static Thread registrationThread;
		private const int SecondsBetweenRegistrationAttempts = 5 * 60;

		#endregion Private Fields

		#region Private EventLog Ids

		private const int FatalErrorEventId = 2999;
		private const int NeedsReRegistrationEventId = 2002;
		private const int NeedsRegistrationEventId = 2002;
		private const int RegistrationDelayedEventId = 2003;
		private const int RegistrationSucceededEventId = 2004;
		private const int ShutdownEventId = 2001;
		private const int StartupEventId = 2000;

		#endregion Private EventLog Ids
		#region Private Fields

		private static bool killSwitch = false;
		/// <summary>
		/// Volatile because ConfigMonitor's waiting thread polls it while the registration thread
		/// sets it.
		/// </summary>
		internal static volatile bool DeviceRegistered = false;
		/// <summary>
		/// Stays Guid.Empty until Start finds a stored id or the registration thread gets one from
		/// the server.
		/// </summary>
		internal static Guid RegistrationId = Guid.Empty;
		private static readonly Guid SchoolRegistrationGuid = new Guid(@"00000000-0000-0000-0000-000000000000");

		#endregion Private Fields

		#region Internal Methods

		/// <summary>
		/// Start calls registrationThread.Start without a null check, so this must run first.
		/// </summary>
		internal static void Initialize()
		{
			registrationThread = new Thread(RegisterClient);
		}

		internal static void Start()
		{
			Helper.LogDebug(@"DeviceRegistrar.Start: Configuring registration.");

			try
			{
				EnsureRegistryPathExists();
				var machineSid = GetMachineSid();
				var registeredSid = GetRegisteredSid();
				var clientId = GetClientId();
				var registeredClientName = GetRegisteredClientName();
				var clearRegistrationOnNameChange = GetClearRegistrationOnNameChange();

				// Registers when the stored SID differs from the machine's or no id is stored; a
				// null stored SID or empty id is logged as a first registration, anything else as
				// a SID change.
				if (!string.Equals(machineSid, registeredSid) || Guid.Empty == clientId)
				{
					if (string.IsNullOrEmpty(registeredSid) || Guid.Empty == clientId)
					{
						Helper.LogInformation(NeedsRegistrationEventId, "The client is not registered, attempting to register the client.");
					}
					else
					{
						Helper.LogInformation(NeedsReRegistrationEventId, "The client SID has changed, attempting to re-register the client.");
					}
					registrationThread.Start();
				}
				else if (clearRegistrationOnNameChange && !string.Equals(registeredClientName, GetClientName(), StringComparison.OrdinalIgnoreCase))
				{
					Helper.LogInformation(NeedsReRegistrationEventId, "The client name has changed, attempting to re-register the client.");
					registrationThread.Start();
				}
				else
				{
					RegistrationId = clientId;
					DeviceRegistered = true;
				}
			}
			catch (Exception ex)
			{
				// Any failure, such as a missing registry key, leaves DeviceRegistered false, so
				// ConfigMonitor's waiting thread keeps polling until stopped.
				Helper.LogFatalError(FatalErrorEventId, @"There was a problem processing the device registration." + "\r\n\r\nError: " + ex.ToString());
			}
		}

		internal static void Stop(bool wait)
		{
			Helper.LogDebug(@"DeviceRegistrar.Stop: Stopping registration processes.");
			killSwitch = true;

			if (wait && ((registrationThread != null) && registrationThread.IsAlive))
			{
				registrationThread.Join();
			}
			Helper.LogDebug(@"DeviceRegistrar.Stop: Registration processes stopped.");
		}

		#endregion Internal Methods

		#region Private Methods

		private static void EnsureRegistryPathExists()
		{
			using (var registryKey = Registry.CurrentUser)
			{
				EnsureRegistryPathExists(registryKey, RegistryPath);
			}
		}

		/// <summary>
		/// Splits the path on backslashes, creates or opens the first node and recurses with the
		/// rest; "A\B\C" opens A, then "B\C" under it, then C.
		/// </summary>
		private static void EnsureRegistryPathExists(RegistryKey parent, string remainingPath)
		{
			string[] remainingPathNodes = remainingPath.Split('\\');

			using (var subKey = parent.CreateSubKey(remainingPathNodes[0]))
			{
				if (remainingPathNodes.Length > 1)
				{
					EnsureRegistryPathExists(subKey, string.Join("\\", remainingPathNodes, 1, remainingPathNodes.Length - 1));
				}
			}
		}

		private static bool GetClearRegistrationOnNameChange()
		{
			using (var registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath))
			{
				// A missing value defaults to 0 and reads as false;
				// SetClearRegistrationOnNameChange writes it as a DWORD.
				return ((int)registryKey.GetValue(ClearRegistrationOnNameChangeKey, 0) == 1);
			}
		}

		/// <summary>
		/// Also sent by ConfigMonitor as client details on its early config requests.
		/// </summary>
		internal static RegisterClientModel GetClientDetails()
		{
			var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();

			return new RegisterClientModel
			{
				ClientDomain = ipGlobalProperties.DomainName,
				ClientName = ipGlobalProperties.HostName,
				ClientVersion = Helper.GetClientVersion(),
				BootTime = Helper.GetBootTime(),
				OperatingSystem = GetOSVersion(),
				OperatingSystemRelease = GetOSRelease(),
				OperatingSystemVersion = GetOSVersionNumber(),
				SchoolIdentifier = SchoolRegistrationGuid
			};
		}

		private static Guid GetClientId()
		{
			var value = Guid.Empty;

			using (var registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath))
			{
				// TryParse leaves Guid.Empty for a missing or unparsable value; the braced "B"
				// form written at registration parses back.
				Guid.TryParse((string)registryKey.GetValue(ClientIdKey, null), out value);
			}

			return (value);
		}

		internal static string GetClientName()
		{
			return IPGlobalProperties.GetIPGlobalProperties().HostName;
		}

		private static string GetMachineSid()
		{
			using (var machine = new DirectoryEntry(@"WinNT://" + Environment.MachineName + ",Computer"))
			{
				// Takes objectSid from the first child of the local computer's WinNT entry;
				// AccountDomainSid drops the final relative id, so S-1-5-21-x-y-z-500 becomes
				// S-1-5-21-x-y-z.
				var administratorSid = new SecurityIdentifier((byte[])machine.Children.Cast<DirectoryEntry>().First().Properties["objectSid"].Value, 0);
				return administratorSid.AccountDomainSid.ToString();
			}
		}

		private static string GetOSRelease()
		{
			string value = "";
			
			using (var registryKey = Registry.LocalMachine.OpenSubKey(WindowsVersionRegistryPath))
			{
				// Prefers DisplayVersion and falls back to ReleaseId; the result is null when
				// neither exists.
				value = (string)registryKey.GetValue("DisplayVersion", null);

				if (string.IsNullOrEmpty(value))
				{
					value = (string)registryKey.GetValue("ReleaseId", null);
				}
			}

			return (value);
		}

		private static string GetOSVersion()
		{
			string value = "";

			using (var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_OperatingSystem"))
			{
				value = searcher.Get().Cast<ManagementObject>().First().Properties["Caption"].Value.ToString();
			}

			return (value);
		}

		private static string GetOSVersionNumber()
		{
			string value = "";

			using (var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_OperatingSystem"))
			{
				value = searcher.Get().Cast<ManagementObject>().First().Properties["Version"].Value.ToString();
			}

			using (var registryKey = Registry.LocalMachine.OpenSubKey(WindowsVersionRegistryPath))
			{
				// Appends the update build revision when present, so "10.0.19045" with UBR 1234
				// becomes "10.0.19045.1234".
				int? ubr = (int?)registryKey.GetValue("UBR", null);
				if (ubr != null)
				{
					value = string.Format("{0}.{1}", value, ubr);
				}
			}

			return (value);
		}

		private static string GetRegisteredClientName()
		{
			using (var registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath))
			{
				return ((string)registryKey.GetValue(ClientNameKey, null));
			}
		}

		private static string GetRegisteredSid()
		{
			using (var registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath))
			{
				return ((string)registryKey.GetValue(MachineSidKey, null));
			}
		}

		private static void RegisterClient()
		{
			// Details are gathered once and the same payload is reposted on every retry.
			var registrationModel = GetClientDetails();

			while (!NetworkInterface.GetIsNetworkAvailable())
			{
				if (killSwitch)
				{
					// Returning here while waiting for network leaves the device unregistered.
					return;
				}
				Thread.Sleep(1 * 1000);
			}

			while (!killSwitch && !DeviceRegistered)
			{
				try
				{
					using (var httpClient = Helper.GetHttpClient())
					{
						StringContent content = new StringContent(JsonConvert.SerializeObject(registrationModel), UnicodeEncoding.UTF8, Program.JsonMediaType);
						var postResult = httpClient.PostAsync(ApiRegistrationUrl, content).Result;

						if (postResult.IsSuccessStatusCode)
						{
							RegistrationId = JsonConvert.DeserializeObject<ClientRegisteredModel>(postResult.Content.ReadAsStringAsync().Result).ClientId;
							using (var registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
							{
								// The SID is re-read at save time, and all three values are what
								// Start compares on the next run.
								registryKey.SetValue(MachineSidKey, GetMachineSid(), RegistryValueKind.String);
								registryKey.SetValue(ClientIdKey, RegistrationId.ToString("B"), RegistryValueKind.String);
								registryKey.SetValue(ClientNameKey, registrationModel.ClientName, RegistryValueKind.String);
							}
							Helper.LogInformation(RegistrationSucceededEventId, "Successfully registered the device.");
							// Runs before DeviceRegistered is set, so ConfigMonitor cannot start
							// until after this call.
							EventLogMonitor.ResetBookmarks();
							DeviceRegistered = true;
						}
						else
						{
							Helper.LogWarning(RegistrationDelayedEventId, string.Format(@"Unable to register the device." + "\r\n\r\nStatus code: {0}.", postResult.StatusCode));
						}
					}
				}
				catch (AggregateException aex)
				{
					Helper.LogWarning(RegistrationDelayedEventId, @"Unable to register the device." + "\r\n\r\nError: " + aex.InnerException.ToString() + ".");
				}
				catch (Exception ex)
				{
					Helper.LogWarning(RegistrationDelayedEventId, @"Unable to register the device." + "\r\n\r\nError: " + ex.ToString() + ".");
				}

				if (!DeviceRegistered)
				{
					// Waits five minutes in one-second steps so Stop is honored within about a
					// second.
					var nextAttempt = DateTime.Now.AddSeconds(SecondsBetweenRegistrationAttempts);
					while (nextAttempt > DateTime.Now && !killSwitch)
					{
						Thread.Sleep(1 * 1000);
					}
				}
			}
		}

		internal static void SetClearRegistrationOnNameChange(bool value)
		{
			using (var registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
			{
				// ConfigMonitor calls this with the server's flag after each downloaded config, so
				// the next Start uses that value.
				registryKey.SetValue(ClearRegistrationOnNameChangeKey, value ? 1 : 0, RegistryValueKind.DWord);
			}
		}

		#endregion Private Methods
	}
}
