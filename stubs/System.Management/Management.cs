// A stand-in for the Windows WMI service, with only the members that the engine calls. Its
// repository is the JSON file named by WMI_STUB_DATA: namespaces, then class names, then arrays of
// instances, each an object of property names and values. The file is read at each Get().
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path) { Path = path; }
        internal string Path { get; private set; }
        /// <summary>Fails, as WMI does, when the repository has no such namespace.</summary>
        public void Connect() { Repository.Namespace(Path); }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        internal string QueryString { get; private set; }
    }

    /// <summary>Kept for the callers; reading a local file neither waits nor caches.</summary>
    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
        public bool ReturnImmediately { get; set; }
        public bool Rewindable { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }
        public ManagementObjectSearcher(string scope, string queryString) { this.scope = scope; query = queryString; }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope.Path, query.QueryString) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) : this(scope, query) { }

        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Conditions may only compare a property with = or &lt;&gt; to a quoted string or a
        /// number, joined by OR. AND, LIKE, IS NULL and the other WQL that Windows accepts are
        /// rejected here with an ArgumentException.
        /// </summary>
        private static readonly Regex Comparison = new Regex(@"^\s*(\w+)\s*(=|<>)\s*(?:'([^']*)'|(-?\d+(?:\.\d+)?))\s*$");

        /// <summary>Returns the instances of the query's class that meet its WHERE condition, in the file's order.</summary>
        public ManagementObjectCollection Get()
        {
            Match match = Select.Match(query ?? "");
            if (!match.Success) throw new ArgumentException("Unsupported WQL query: " + query);
            var conditions = new List<Match>();
            if (match.Groups[2].Success)
                foreach (string part in Regex.Split(match.Groups[2].Value, @"\s+OR\s+", RegexOptions.IgnoreCase))
                {
                    Match comparison = Comparison.Match(part);
                    if (!comparison.Success) throw new ArgumentException("Unsupported WQL condition: " + part);
                    conditions.Add(comparison);
                }
            object[] instances = Repository.Find(Repository.Namespace(scope), match.Groups[1].Value, "class") as object[];
            // Windows reports an unknown class as a ManagementException, while this stub throws an
            // InvalidOperationException.
            if (instances == null) throw new InvalidOperationException("Invalid class " + match.Groups[1].Value);
            var rows = new List<ManagementObject>();
            foreach (IDictionary<string, object> instance in instances)
                if (conditions.Count == 0 || conditions.Exists(c => Meets(instance, c)))
                    rows.Add(new ManagementObject(instance));
            return new ManagementObjectCollection(rows);
        }

        private static bool Meets(IDictionary<string, object> instance, Match comparison)
        {
            object value = Repository.Find(instance, comparison.Groups[1].Value, null);
            if (value == null) return false;
            bool equal;
            if (comparison.Groups[3].Success)
                equal = string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), comparison.Groups[3].Value, StringComparison.OrdinalIgnoreCase);
            else
            {
                decimal number;
                if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return false;
                equal = number == decimal.Parse(comparison.Groups[4].Value, CultureInfo.InvariantCulture);
            }
            return comparison.Groups[2].Value == "=" ? equal : !equal;
        }

        /// <summary>
        /// This does nothing here, while the real Dispose releases the underlying WMI objects.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }
        public int Count { get { return rows.Count; } }
        public IEnumerator GetEnumerator() { return rows.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable
    {
        /// <summary>
        /// If the instance lacks the property name, the indexer gives null here, while the real
        /// indexer throws a ManagementException.
        /// </summary>
        private readonly IDictionary<string, object> properties;
        internal ManagementBaseObject(IDictionary<string, object> properties) { this.properties = properties; }
        /// <summary>The instance's value for the property, or null where the instance lacks it.</summary>
        public object this[string propertyName] { get { return Repository.Find(properties, propertyName, null); } }
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> properties) : base(properties) { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>Parses the DMTF form yyyyMMddHHmmss.ffffff±UUU (UUU: offset in minutes) into local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            Match match = Regex.Match(dmtfDate ?? "", @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
            if (!match.Success) throw new ArgumentOutOfRangeException("dmtfDate");
            DateTime stamp = DateTime.ParseExact(match.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None)
                .AddTicks(long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 10);
            int offset = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) * (match.Groups[3].Value == "-" ? -1 : 1);
            return DateTime.SpecifyKind(stamp.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }

    internal static class Repository
    {
        /// <summary>The namespace's classes; a leading \\.\ is dropped and case is ignored.</summary>
        internal static IDictionary<string, object> Namespace(string path)
        {
            string file = Environment.GetEnvironmentVariable("WMI_STUB_DATA");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) throw new InvalidOperationException("No WMI repository: WMI_STUB_DATA names no file.");
            var root = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file)) as IDictionary<string, object>;
            string name = (path ?? "").StartsWith(@"\\.\", StringComparison.Ordinal) ? path.Substring(4) : path;
            var classes = root == null ? null : Find(root, name, "namespace") as IDictionary<string, object>;
            // Windows reports an invalid namespace as a ManagementException, while this stub
            // throws an InvalidOperationException.
            if (classes == null) throw new InvalidOperationException("Invalid namespace " + path);
            return classes;
        }

        /// <summary>The entry whose name matches without regard to case; a missing one throws when kind names it, else gives null.</summary>
        internal static object Find(IDictionary<string, object> entries, string name, string kind)
        {
            foreach (KeyValuePair<string, object> entry in entries)
                if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)) return entry.Value;
            if (kind != null) throw new InvalidOperationException("Invalid " + kind + " " + name);
            return null;
        }
    }
}
