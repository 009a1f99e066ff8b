using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELDEVIK.TorreTo.Tests
{
	/// <summary>
	/// One machine for the agent: its own HOME, TMPDIR and Windows host folder, the stand-in API server
	/// on a free localhost port serving the given config, and a copy of the agent pointed at it.
	/// </summary>
	public sealed class Sandbox : IDisposable
	{
		private static readonly string BuildDir = Path.GetDirectoryName(new Uri(typeof(Sandbox).Assembly.CodeBase).LocalPath);
		private static readonly string HostScript = FindHostScript();
		private readonly string root = Path.Combine(Path.GetTempPath(), "torreto-" + Guid.NewGuid().ToString("N"));
		private readonly string agentDir;
		private readonly List<string> requests = new List<string>();
		private readonly Process api;

		public Sandbox(string config)
		{
			agentDir = Path.Combine(root, "agent");
			foreach (var dir in new[] { Home, TempDir, HostDir, agentDir })
			{
				Directory.CreateDirectory(dir);
			}
			var configFile = Path.Combine(root, "served.json");
			File.WriteAllText(configFile, config);
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			api = Start("mono", Path.Combine(BuildDir, "AgentApi.exe"), port.ToString(), configFile);
			api.OutputDataReceived += (sender, e) => { lock (requests) if (e.Data != null) requests.Add(e.Data); };
			api.BeginOutputReadLine();
			Assert.True(WaitFor(() => Requests("Listening").Any()));
			foreach (var file in new[] { "TorreTo.exe", "Newtonsoft.Json.dll", "WindowsHost.dll" })
			{
				File.Copy(Path.Combine(BuildDir, file), Path.Combine(agentDir, file));
			}
			var settings = XDocument.Load(Path.Combine(BuildDir, "TorreTo.exe.config"));
			settings.Descendants("setting").Single(s => (string)s.Attribute("name") == "ApiBaseUrl").Element("value").Value = "http://localhost:" + port;
			settings.Save(Path.Combine(agentDir, "TorreTo.exe.config"));
		}

		public string Home => Path.Combine(root, "home");
		public string TempDir => Path.Combine(root, "tmp");
		public string HostDir => Path.Combine(root, "host");
		public string DataFile(string name) => Path.Combine(Home, ".local", "share", "Example Agency", "Reporting Agent", name);
		private string RegistryFile => Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "state of south dakota", "reporting agent", "values.xml");

		/// <summary>The lines that the API server printed which contain the text, in order.</summary>
		public string[] Requests(string text)
		{
			lock (requests)
			{
				return requests.Where(r => r.Contains(text)).ToArray();
			}
		}

		/// <summary>Starts the agent as a service, as its users do, through the Windows host stand-in.</summary>
		public void StartService()
		{
			Start(HostScript, "mono-service", "-l:" + Path.Combine(root, "service.lock"), Path.Combine(agentDir, "TorreTo.exe")).WaitForExit();
		}

		/// <summary>Runs the agent in console mode until the condition is met, then ends it; false on a time-out.</summary>
		public bool RunConsoleUntil(Func<bool> condition)
		{
			using (var agent = Start(HostScript, "mono", Path.Combine(agentDir, "TorreTo.exe"), "-runasapp"))
			{
				try
				{
					return WaitFor(condition);
				}
				finally
				{
					agent.Kill();
					agent.WaitForExit();
				}
			}
		}

		/// <summary>Sends TERM to the service and waits until it has exited.</summary>
		public void StopService()
		{
			var pid = File.ReadAllText(Path.Combine(root, "service.lock")).Trim();
			Start("kill", "-TERM", pid).WaitForExit();
			Assert.True(WaitFor(() => !Directory.Exists("/proc/" + pid)));
		}

		/// <summary>Sends the signal (STOP, CONT) to the stand-in API server.</summary>
		public void SignalApi(string signal)
		{
			Start("kill", "-" + signal, api.Id.ToString()).WaitForExit();
		}

		public string GetRegistryValue(string name)
		{
			return !File.Exists(RegistryFile) ? null : (string)XDocument.Load(RegistryFile).Root.Elements("value").SingleOrDefault(v => (string)v.Attribute("name") == name);
		}

		public void SetRegistryValue(string name, string type, string value)
		{
			var values = XDocument.Load(RegistryFile);
			values.Root.Elements("value").SingleOrDefault(v => (string)v.Attribute("name") == name)?.Remove();
			values.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value));
			values.Save(RegistryFile);
		}

		/// <summary>Points this process's System.Diagnostics.EventLog at the sandbox's local event log.</summary>
		public void UseEventLog()
		{
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(HostDir, "eventlog"));
		}

		public EventLogEntry[] ApplicationLog()
		{
			UseEventLog();
			if (!EventLog.Exists("Application"))
			{
				return new EventLogEntry[0];
			}
			using (var log = new EventLog("Application"))
			{
				return log.Entries.Cast<EventLogEntry>().ToArray();
			}
		}

		/// <summary>False when the condition is still not met after 30 seconds.</summary>
		public static bool WaitFor(Func<bool> condition)
		{
			var deadline = DateTime.Now.AddSeconds(30);
			while (!condition())
			{
				if (DateTime.Now > deadline)
				{
					return false;
				}
				Thread.Sleep(200);
			}
			return true;
		}

		public void Dispose()
		{
			api.Kill();
			Directory.Delete(root, true);
		}

		private Process Start(string file, params string[] args)
		{
			var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
			info.EnvironmentVariables["HOME"] = Home;
			info.EnvironmentVariables["TMPDIR"] = TempDir;
			info.EnvironmentVariables["WINDOWS_HOST_DIR"] = HostDir;
			info.EnvironmentVariables.Remove("XDG_DATA_HOME");
			return Process.Start(info);
		}

		private static string FindHostScript()
		{
			var dir = BuildDir;
			while (!File.Exists(Path.Combine(dir, "stubs", "windows-host.sh")))
			{
				dir = Path.GetDirectoryName(dir);
			}
			return Path.Combine(dir, "stubs", "windows-host.sh");
		}
	}
}
