// Stand-in for System.DirectoryServices, whose WinNT provider Mono lacks: for WinNT://<machine>,Computer
// the children are this machine's local accounts (/etc/passwd, in order), each with a SID whose machine
// part comes from /etc/machine-id. Only the members that the agent calls are here.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices
{
	public class PropertyValueCollection
	{
		public object Value { get; internal set; }
	}

	public class PropertyCollection
	{
		internal readonly Dictionary<string, PropertyValueCollection> Items = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

		public PropertyValueCollection this[string propertyName] => Items[propertyName];
	}

	public class DirectoryEntries : IEnumerable
	{
		private readonly List<DirectoryEntry> entries;

		internal DirectoryEntries(List<DirectoryEntry> entries)
		{
			this.entries = entries;
		}

		public IEnumerator GetEnumerator() => entries.GetEnumerator();
	}

	public class DirectoryEntry : IDisposable
	{
		private readonly string path;

		public DirectoryEntry(string path)
		{
			this.path = path;
		}

		public PropertyCollection Properties { get; } = new PropertyCollection();

		public DirectoryEntries Children
		{
			get
			{
				if (!path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase) || !path.EndsWith(",Computer", StringComparison.OrdinalIgnoreCase))
				{
					throw new NotSupportedException("This stand-in knows only WinNT://<machine>,Computer: " + path);
				}
				// S-1-5-21-A-B-C: A, B and C are the first twelve bytes of the machine id.
				var machineId = File.ReadAllText("/etc/machine-id").Trim();
				var domain = new byte[] { 1, 5, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0 }
					.Concat(Enumerable.Range(0, 12).Select(i => Convert.ToByte(machineId.Substring(i * 2, 2), 16))).ToArray();
				var accounts = new List<DirectoryEntry>();
				foreach (var line in File.ReadAllLines("/etc/passwd").Where(l => l.Contains(':')))
				{
					var fields = line.Split(':');
					var account = new DirectoryEntry(path.Substring(0, path.Length - ",Computer".Length) + "/" + fields[0]);
					// RID 500 + uid, so that root has the RID of Windows' Administrator.
					account.Properties.Items["objectSid"] = new PropertyValueCollection { Value = domain.Concat(BitConverter.GetBytes(500 + uint.Parse(fields[2]))).ToArray() };
					accounts.Add(account);
				}
				return new DirectoryEntries(accounts);
			}
		}

		public void Dispose()
		{
		}
	}
}
