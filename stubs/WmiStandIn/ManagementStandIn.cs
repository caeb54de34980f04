// STAND-IN for WMI (Windows Management Instrumentation), used where the program is built off Windows:
// Mono's System.Management throws NotImplementedException. Only what TelriDex calls is here. A WQL
// query is evaluated against wmi/<Class>.tsv beside the program: the first line holds the property
// names, then one object a line, tab-separated. WHERE takes Prop = 'text' and Prop LIKE '%text%'
// joined by OR, compared case-insensitively as WQL does.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public sealed class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(
            @"^\s*SELECT\s+(?<select>.+?)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Term = new Regex(
            @"^\s*(?<prop>\w+)\s*(?<op>=|LIKE)\s*'(?<value>[^']*)'\s*$", RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        /// <summary>
        /// Returns a List here, where System.Management returns a ManagementObjectCollection.
        /// </summary>
        public List<ManagementObject> Get()
        {
            Match q = Query.Match(_query ?? "");
            // ArgumentException here; System.Management reports an invalid query or class through
            // ManagementException.
            if (!q.Success) throw new ArgumentException("Invalid query: " + _query);

            var terms = new List<Func<Dictionary<string, string>, bool>>();
            if (q.Groups["where"].Success)
            {
                foreach (string part in Regex.Split(q.Groups["where"].Value, @"\s+OR\s+", RegexOptions.IgnoreCase))
                {
                    Match t = Term.Match(part);
                    if (!t.Success) throw new ArgumentException("Invalid query: " + _query);
                    string prop = t.Groups["prop"].Value;
                    string value = t.Groups["value"].Value;
                    Regex pattern = t.Groups["op"].Value == "="
                        ? new Regex("^" + Regex.Escape(value) + "$", RegexOptions.IgnoreCase)
                        : new Regex("^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$",
                            RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    terms.Add(row => row.TryGetValue(prop, out string v) && pattern.IsMatch(v));
                }
            }

            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi", q.Groups["cls"].Value + ".tsv");
            if (!File.Exists(file)) throw new ArgumentException("Invalid class: " + q.Groups["cls"].Value);
            string[] lines = File.ReadAllLines(file);
            string[] names = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
            string select = q.Groups["select"].Value.Trim();
            string[] selected = select == "*" ? names : select.Split(',').Select(s => s.Trim()).ToArray();

            var result = new List<ManagementObject>();
            foreach (string line in lines.Skip(1))
            {
                if (line.Length == 0) continue;
                string[] cells = line.Split('\t');
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < names.Length; i++)
                    row[names[i]] = i < cells.Length ? cells[i] : "";
                if (terms.Count > 0 && !terms.Any(term => term(row))) continue;
                var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in selected)
                    props[name] = row.TryGetValue(name, out string v) && v.Length > 0 ? v : null;
                result.Add(new ManagementObject(props));
            }
            return result;
        }

        public void Dispose() { }
    }

    public sealed class ManagementObject
    {
        private readonly Dictionary<string, string> _props;

        internal ManagementObject(Dictionary<string, string> props)
        {
            _props = props;
        }

        /// <summary>The property's value; null when empty. A property that SELECT did not name is not found.</summary>
        public object this[string propertyName]
        {
            get
            {
                // ArgumentException here, where System.Management throws ManagementException "Not
                // found".
                if (!_props.TryGetValue(propertyName, out string v))
                    throw new ArgumentException("Not found: " + propertyName);
                return v;
            }
        }
    }
}
