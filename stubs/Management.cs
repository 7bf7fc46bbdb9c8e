// Stand-in for WMI (System.Management), which runs only on Windows: the machine's PnP entities are a
// list that a caller can change, and a query is read for the service in its WHERE clause.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Stand-in only: the PnP entities of this machine, the Bluetooth LE enumerator among them.
        /// </summary>
        public static readonly List<(string DeviceId, string Service)> PnPEntities = new List<(string, string)>
        {
            (@"USB\VID_8087&PID_0026\5&2B3C4D5E&0&10", "BTHUSB"),
            (@"BTH\MS_BTHLE\6&1F2E3D4C&0&2", "BthLEEnum")
        };

        private readonly SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query) { this.query = query; }

        /// <summary>
        /// Counts the entities bound to the service that the query names; any other query throws.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(query.QueryString, @"^\s*SELECT\s+(\*|\w+(\s*,\s*\w+)*)\s+FROM\s+Win32_PnPEntity\s+WHERE\s+service\s*=\s*'(?<service>[^']*)'\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new InvalidOperationException("Invalid query: " + query.QueryString);
            string service = match.Groups["service"].Value;
            return new ManagementObjectCollection(PnPEntities.Count(e => string.Equals(e.Service, service, StringComparison.OrdinalIgnoreCase)));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IDisposable
    {
        internal ManagementObjectCollection(int count) { Count = count; }
        public int Count { get; }
        public void Dispose() { }
    }
}
