/*
 * Stand-in for WMI (System.Management), used by the non-Windows build only: Mono's WMI answers no
 * query. It evaluates the WQL that Program.cs sends against the machine description wmi.json in
 * the folder named by STANDIN_MACHINE, shaped {"namespace": {"class": [{"property": value}]}};
 * an instance gives its relative path as "__RELPATH" and those of its associated instances as
 * "__ASSOCIATORS". Names compare without case, as in WMI; a namespace, class or property that
 * the machine lacks yields nothing or null.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Select = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(=|LIKE)\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
        static readonly Regex Associators = new Regex(@"^\s*ASSOCIATORS\s+OF\s+\{(.+)\}\s+WHERE\s+ResultClass\s*=\s*(\w+)\s*$", RegexOptions.IgnoreCase);
        readonly string scope, query;

        public ManagementObjectSearcher(string scope, string query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// Reads the machine afresh and returns the matching instances; a query of any other form
        /// throws, as WMI does.
        /// </summary>
        public List<ManagementObject> Get()
        {
            Match sel = Select.Match(query), assoc = Associators.Match(query);
            if (!sel.Success && !assoc.Success) throw new ArgumentException("Invalid query: " + query);
            string file = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_MACHINE") ?? "", "wmi.json");
            var machine = File.Exists(file) ? new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object> : null;
            var ns = Find(machine, scope) as Dictionary<string, object>;
            var result = new List<ManagementObject>();
            if (sel.Success)
            {
                string list = sel.Groups[1].Value.Trim();
                var selected = list == "*" ? null : new HashSet<string>(Regex.Split(list, @"\s*,\s*"), StringComparer.OrdinalIgnoreCase);
                foreach (var inst in Instances(ns, sel.Groups[2].Value))
                {
                    if (sel.Groups[3].Success)
                    {
                        // = compares whole values; LIKE takes its pattern as a prefix before a %.
                        object v = Find(inst, sel.Groups[3].Value);
                        string want = sel.Groups[5].Value;
                        bool like = sel.Groups[4].Value.ToUpperInvariant() == "LIKE" && want.EndsWith("%");
                        if (v == null || !(like ? v.ToString().StartsWith(want.TrimEnd('%'), StringComparison.OrdinalIgnoreCase)
                                                : string.Equals(v.ToString(), want, StringComparison.OrdinalIgnoreCase))) continue;
                    }
                    result.Add(new ManagementObject(inst, selected));
                }
            }
            else
            {
                // The source instance is looked for in every class of the namespace; the result
                // class's instances named in its associations are returned.
                var linked = new List<string>();
                foreach (var cls in ns ?? new Dictionary<string, object>())
                    foreach (var inst in Instances(ns, cls.Key))
                        if (string.Equals(Convert.ToString(Find(inst, "__RELPATH")), assoc.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                            foreach (object p in (Find(inst, "__ASSOCIATORS") as object[]) ?? new object[0]) linked.Add(p.ToString().ToUpperInvariant());
                foreach (var inst in Instances(ns, assoc.Groups[2].Value))
                    if (linked.Contains(Convert.ToString(Find(inst, "__RELPATH")).ToUpperInvariant())) result.Add(new ManagementObject(inst, null));
            }
            return result;
        }

        public void Dispose() { }

        static IEnumerable<Dictionary<string, object>> Instances(Dictionary<string, object> ns, string cls)
        {
            foreach (object o in (Find(ns, cls) as object[]) ?? new object[0])
                if (o is Dictionary<string, object>) yield return (Dictionary<string, object>)o;
        }

        internal static object Find(Dictionary<string, object> d, string key)
        {
            if (d != null)
                foreach (var kv in d)
                    if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
    }

    /// <summary>
    /// One instance holding the selected properties only, as a WMI result does.
    /// </summary>
    public class ManagementObject
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(Dictionary<string, object> inst, HashSet<string> selected)
        {
            foreach (var kv in inst)
                if (selected == null || selected.Contains(kv.Key)) props[kv.Key] = kv.Value;
            Path = new ManagementPath { RelativePath = Convert.ToString(ManagementObjectSearcher.Find(inst, "__RELPATH")) };
        }

        public object this[string propertyName]
        {
            get { object v; props.TryGetValue(propertyName, out v); return v; }
        }

        public ManagementPath Path { get; private set; }
    }

    public class ManagementPath
    {
        public string RelativePath { get; internal set; }
    }
}
