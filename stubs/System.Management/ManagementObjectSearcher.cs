// Stand-in for WMI off Windows (see the README): answers the one query the agent sends,
// Win32_Process rows whose ParentProcessID is N, from /proc.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly IDictionary<string, object> _properties;

        public ManagementObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            var match = Regex.Match(_query, @"^Select \* From Win32_Process Where ParentProcessID=(\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new NotSupportedException("Only the Win32_Process by ParentProcessID query is answered: " + _query);

            var parentId = int.Parse(match.Groups[1].Value);
            var rows = new List<ManagementObject>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out var processId))
                    continue;
                string stat;
                try
                {
                    stat = File.ReadAllText(Path.Combine(dir, "stat"));
                }
                catch (IOException)
                {
                    continue; // the process ended while the list was read
                }
                // The fields after the name in parentheses: state, then the parent's id.
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (int.Parse(fields[1]) == parentId)
                    rows.Add(new ManagementObject(new Dictionary<string, object> { ["ProcessID"] = processId }));
            }
            return rows;
        }
    }
}
