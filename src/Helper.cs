using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;

namespace MELDEVIK.TorreTo
{
	internal static class Helper
	{
		private const string EventLogName = "Application";
		private const string EventLogSource = "TorreTo";
		private const string LogFileName = "TorreTo.log";
		private const int MaxEventLogEntryLength = 30000;
		internal const HttpStatusCode TooManyRequests = (HttpStatusCode)429;
		private static string clientVersion = null;
		private static object logSync = new object();
		private static bool logToFile = false;
		private static string logPath = Path.Combine(Path.GetTempPath(), LogFileName);

		// Gets the last boot-up time according to WMI.
		internal static DateTimeOffset GetBootTime()
		{
			// Falls back to the current time if WMI returns no primary operating system row.
			DateTimeOffset bootTime = DateTimeOffset.Now;
			using (var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary = 'true'"))
			{
				foreach (var queryObj in searcher.Get())
				{
					bootTime = new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(queryObj.Properties["LastBootUpTime"].Value.ToString()));
					// Only the first matching row is used.
					break;
				}
			}
			return bootTime;
		}

		// Gets the current version from the running assembly.
		internal static string GetClientVersion()
		{
			// Cached after the first call; concurrent first calls may each compute it, but they
			// store the same value.
			if (clientVersion == null)
			{
				var asm = Assembly.GetEntryAssembly();
				if (asm == null)
				{
					// The entry assembly is null when hosted by unmanaged code, so the calling
					// assembly supplies the version instead.
					asm = Assembly.GetCallingAssembly();
				}
				clientVersion = FileVersionInfo.GetVersionInfo(asm.Location).FileVersion;
			}
			return clientVersion;
		}

		// Creates an HttpClient instance that identifies the agent via User-Agent.
		internal static HttpClient GetHttpClient()
		{
			// Redirects are not followed, so a redirect response surfaces as a non-success status
			// to the caller.
			var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
			httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TorreTo/" + GetClientVersion());
			return httpClient;
		}

		// Analyzes network interfaces to find any IP addresses suitable for identifying this machine.
		internal static List<string> GetIPAddresses()
		{
			// Loopback interfaces are excluded; both IPv4 and IPv6 unicast addresses are kept,
			// including link-local ones.
			return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					.SelectMany(nic => nic.GetIPProperties().UnicastAddresses).Where(uni => uni.Address.AddressFamily == AddressFamily.InterNetwork ||
							uni.Address.AddressFamily == AddressFamily.InterNetworkV6)
					.Select(uni => uni.Address.ToString()).ToList();
		}

		// Writes a message to a log destination (event log or a file).
		private static void Log(string message, EventLogEntryType entryType, int eventId)
		{
			if (logToFile)
			{
				WriteToLogFile(message, entryType, eventId);
			}
			else
			{
				try
				{
					// Make sure the message does not contain any % signs or we could get an exception for an invalid replacement index in the replacement string.
					var newMessage = message.Replace("%", "%%");
					if (newMessage.Length > MaxEventLogEntryLength)
					{
						// If the message is too long, trim it down.
						newMessage = newMessage.Substring(0, MaxEventLogEntryLength);
					}
					// Writing fails if the source is not registered or the process lacks rights;
					// the catch below then handles it.
					EventLog.WriteEntry(EventLogSource, newMessage, entryType, eventId);
				}
				catch (Exception)
				{
					// Switch to file-based logging.
					logToFile = true;
					WriteToLogFile(message, entryType, eventId);
				}
			}
		}

		// Logs a message as a debugging note.
		internal static void LogDebug(string messageFormat, params object[] args)
		{
			// Goes only to trace listeners, never to the event log or log file.
			Trace.WriteLine(string.Format(messageFormat, args));
		}

		// Logs a message as an error.
		internal static void LogError(int eventId, string messageFormat, params object[] args)
		{
			Log(string.Format(messageFormat, args), EventLogEntryType.Error, eventId);
		}

		// Logs a message as an error and then shuts down the agent.
		internal static void LogFatalError(int eventId, string messageFormat, params object[] args)
		{
			Log(string.Format(messageFormat, args), EventLogEntryType.Error, eventId);
			// Shutdown runs before the service stop request, so the service stop path may see work
			// already closed down.
			TorreTo.CloseUpShop(false);
			if (TorreTo.MainService != null)
			{
				TorreTo.MainService.Stop();
			}
		}

		// Logs a message as an informational message.
		internal static void LogInformation(int eventId, string messageFormat, params object[] args)
		{
			Log(string.Format(messageFormat, args), EventLogEntryType.Information, eventId);
		}

		// Logs a message as a warning.
		internal static void LogWarning(int eventId, string messageFormat, params object[] args)
		{
			Log(string.Format(messageFormat, args), EventLogEntryType.Warning, eventId);
		}

		// Purges the log file on disk of its contents.
		internal static void ResetLogFile()
		{
			if (File.Exists(logPath))
			{
				// Only the file at the temp path is removed.
				File.Delete(logPath);
			}
		}

		// Writes a message to the log file.
		private static void WriteToLogFile(string message, EventLogEntryType entryType, int eventId)
		{
			var level = "INFO";
			switch (entryType)
			{
				case EventLogEntryType.Error:
					level = "ERROR";
					break;
				case EventLogEntryType.Warning:
					level = "WARNING";
					break;
			}
			// Serializes writers within this process; FileShare.ReadWrite lets other processes
			// read or append meanwhile.
			lock (logSync)
			{
				using (var writer = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
				{
					using (var sw = new StreamWriter(writer))
					{
						// Tab-separated: level, local time with offset, event ID, message.
						sw.WriteLine($"{level}\t{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff K}\t{eventId}\t{message}");
					}
				}
			}
		}
	}
}
