// Stand-in for System.Management (WMI), which Mono does not implement: answers Win32_OperatingSystem
// from this machine (/etc/os-release, the running kernel, /proc/stat). Only the members that the
// agent calls are here.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class PropertyData
	{
		public object Value { get; internal set; }
	}

	public class PropertyDataCollection
	{
		internal readonly Dictionary<string, PropertyData> Items = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

		public PropertyData this[string propertyName] => Items[propertyName];
	}

	public class ManagementBaseObject
	{
		public PropertyDataCollection Properties { get; } = new PropertyDataCollection();
	}

	public class ManagementObject : ManagementBaseObject
	{
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			this.objects = objects;
		}

		public IEnumerator<ManagementBaseObject> GetEnumerator() => objects.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private readonly string queryString;

		public ManagementObjectSearcher(string queryString)
		{
			this.queryString = queryString;
		}

		public ManagementObjectCollection Get()
		{
			// Unlike WMI, this stub accepts only Win32_OperatingSystem, optionally with WHERE
			// Primary='true', and fills in only Caption, Version and LastBootUpTime. Asking for
			// any other property throws the dictionary's KeyNotFoundException rather than WMI's
			// ManagementException.
			var match = Regex.Match(queryString, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(\s+WHERE\s+Primary\s*=\s*'true')?\s*$", RegexOptions.IgnoreCase);
			if (!match.Success || !string.Equals(match.Groups[1].Value, "Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
			{
				throw new NotSupportedException("This stand-in answers only Win32_OperatingSystem: " + queryString);
			}
			var os = new ManagementObject();
			var prettyName = File.ReadAllLines("/etc/os-release").First(line => line.StartsWith("PRETTY_NAME="));
			os.Properties.Items["Caption"] = new PropertyData { Value = prettyName.Substring("PRETTY_NAME=".Length).Trim('"') };
			os.Properties.Items["Version"] = new PropertyData { Value = File.ReadAllText("/proc/sys/kernel/osrelease").Trim() };
			var bootTime = File.ReadAllLines("/proc/stat").First(line => line.StartsWith("btime ")).Substring("btime ".Length);
			var localBoot = DateTimeOffset.FromUnixTimeSeconds(long.Parse(bootTime)).ToLocalTime();
			var offset = (int)localBoot.Offset.TotalMinutes;
			os.Properties.Items["LastBootUpTime"] = new PropertyData { Value = localBoot.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000") };
			return new ManagementObjectCollection(new List<ManagementObject> { os });
		}

		public void Dispose()
		{
		}
	}

	public static class ManagementDateTimeConverter
	{
		/// <summary>
		/// Reads a DMTF datetime, yyyymmddHHMMSS.mmmmmm followed by the UTC offset in minutes, as local time.
		/// </summary>
		public static DateTime ToDateTime(string dmtfDate)
		{
			var local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
			var offset = TimeSpan.FromMinutes(int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture));
			return new DateTimeOffset(local, offset).LocalDateTime;
		}
	}
}
