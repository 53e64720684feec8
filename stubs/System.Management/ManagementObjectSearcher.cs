// Stand-in for WMI's System.Management (Mono's throws NotImplementedException on Get), loaded instead
// of Mono's from the program's folder. It answers only the query the IdentityService makes:
// Win32_ComputerSystem's UserName, the OS account running the program as DOMAIN\user, DOMAIN being
// the first label of the setting STUB_DOMAIN upper-cased (the machine name when unset, as for a local
// account on Windows).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var query = Regex.Match(queryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!query.Success || !query.Groups[2].Value.Equals("Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only Win32_ComputerSystem is served: " + queryString);
            }

            var domain = Environment.GetEnvironmentVariable("STUB_DOMAIN");
            var computer = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["UserName"] = (string.IsNullOrEmpty(domain) ? Environment.MachineName : domain.Split('.')[0]).ToUpperInvariant()
                               + "\\" + Environment.UserName
            };
            var selected = query.Groups[1].Value.Split(',').Select(name => name.Trim()).ToList();
            if (!selected.Contains("*"))
            {
                computer = computer.Where(p => selected.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            }
            return new ManagementObjectCollection(new ManagementBaseObject(computer));
        }

        // No WMI connection is held here, so there is nothing to release.
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly ManagementBaseObject[] objects;

        internal ManagementObjectCollection(params ManagementBaseObject[] objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] =>
            properties.TryGetValue(propertyName, out var value) ? value : throw new ArgumentException("Not found: " + propertyName);
    }
}
