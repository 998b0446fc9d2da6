// Stand-in for WMI (System.Management) where the framework's is not implemented: answers
// "SELECT ... FROM Win32_Process WHERE Name = '...' OR Name = '...'" from /proc.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// Runs one WQL query on Win32_Process.
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        /// The processes whose Name is one of those the query names.
        public ManagementObjectCollection Get()
        {
            if (!Regex.IsMatch(query, @"\bFROM\s+Win32_Process\b", RegexOptions.IgnoreCase))
                throw new NotSupportedException(query);
            var names = Regex.Matches(query, @"\bName\s*=\s*'([^']*)'", RegexOptions.IgnoreCase)
                .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            var found = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!Path.GetFileName(dir).All(char.IsDigit)) continue;
                try
                {
                    string name = File.ReadAllText(Path.Combine(dir, "comm")).TrimEnd('\n');
                    if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                    string line = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ').TrimEnd();
                    found.Add(new ManagementObject(new Dictionary<string, object> { { "CommandLine", line } }));
                }
                catch (IOException) { }   // the process ended while it was read
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    /// The answer to a query.
    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public IEnumerator<ManagementObject> GetEnumerator() { return objects.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    /// One process, its properties by name.
    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }

        public object this[string name] { get { return properties[name]; } }
        public void Dispose() { }
    }
}
