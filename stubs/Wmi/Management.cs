// Stand-in for Windows' WMI (System.Management), which Mono does not implement: the program
// runs here against a made-up PC. Queries are answered from a repository text file named by
// LANMELIO_WMI_REPO (format below); only the members LanmeLio.Kit.Wmi calls exist.
//
// Repository format, one item a line ('#' starts a comment line, blank lines are skipped):
//   namespace root\cimv2
//   class Win32_Battery EstimatedChargeRemaining:uint16 Chemistry:uint16 Name:string
//   row EstimatedChargeRemaining=87 Name="Primary battery"
// Types: string, datetime (a string), boolean, char16, uint8/16/32/64, sint8/16/32/64, real32/64,
// and arrays of them ("uint16[]", values comma-separated without spaces: 1,2,3). Strings are in
// double quotes and have no escapes. A declared property a row leaves out is null.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        internal ManagementException(string message) : base(message) { }
    }

    public class ManagementScope
    {
        internal readonly string Path;

        public ManagementScope(string path) { Path = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Text;

        public ObjectQuery(string query) { Text = query; }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
        public bool ReturnImmediately { get; set; }
        public bool Rewindable { get; set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }

        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        internal readonly List<PropertyData> Items = new List<PropertyData>();

        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class ManagementBaseObject : IDisposable
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        /// <summary>
        /// Empty in this stub, whereas in WMI disposing releases the underlying WMI object.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;

        /// <summary>
        /// The options are dropped here, so Timeout, ReturnImmediately and Rewindable change
        /// nothing, whereas WMI applies them to the enumeration.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get() { return new ManagementObjectCollection(scope.Path, query.Text); }

        public void Dispose() { }
    }

    /// <summary>Runs the query when enumerated, so errors surface there, as with WMI.</summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "string", typeof(string) }, { "datetime", typeof(string) }, { "boolean", typeof(bool) },
            { "char16", typeof(char) }, { "uint8", typeof(byte) }, { "sint8", typeof(sbyte) },
            { "uint16", typeof(ushort) }, { "sint16", typeof(short) }, { "uint32", typeof(uint) },
            { "sint32", typeof(int) }, { "uint64", typeof(ulong) }, { "sint64", typeof(long) },
            { "real32", typeof(float) }, { "real64", typeof(double) },
        };
        static readonly Regex Select = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Condition = new Regex(@"\G\s*(\w+)\s*(=|<>|!=)\s*('[^']*'|""[^""]*""|[^\s'""]+)\s*(AND\b|OR\b|$)",
            RegexOptions.IgnoreCase);
        static readonly Regex Pair = new Regex(@"(\w+)=(""[^""]*""|\S+)");

        readonly string ns, wql;

        internal ManagementObjectCollection(string ns, string wql)
        {
            this.ns = ns;
            this.wql = wql;
        }

        public IEnumerator GetEnumerator() { return Run().GetEnumerator(); }

        public void Dispose() { }

        static string Bare(string ns) { return ns.StartsWith(@"\\.\", StringComparison.Ordinal) ? ns.Substring(4) : ns; }

        List<ManagementBaseObject> Run()
        {
            var m = Select.Match(wql);
            // Only SELECT … FROM … with an optional WHERE is read in this stub; WQL's ASSOCIATORS
            // OF and REFERENCES OF queries, which WMI accepts, fail here as an invalid query.
            if (!m.Success) throw new ManagementException("Invalid query");
            string cls = m.Groups[2].Value;

            // Only the wanted class is kept while reading: its declared types and its rows.
            string file = Environment.GetEnvironmentVariable("LANMELIO_WMI_REPO");
            bool nsFound = false, inNs = false, inClass = false;
            Dictionary<string, string> decl = null;
            var rows = new List<Dictionary<string, string>>();
            foreach (var raw in string.IsNullOrEmpty(file) || !File.Exists(file) ? new string[0] : File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line.StartsWith("namespace ", StringComparison.Ordinal))
                {
                    inNs = string.Equals(Bare(line.Substring(10).Trim()), Bare(ns), StringComparison.OrdinalIgnoreCase);
                    nsFound |= inNs;
                    inClass = false;
                }
                else if (line.StartsWith("class ", StringComparison.Ordinal))
                {
                    var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    inClass = inNs && string.Equals(parts[1], cls, StringComparison.OrdinalIgnoreCase);
                    if (inClass)
                        decl = parts.Skip(2).Select(p => p.Split(':')).ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
                }
                else if (inClass && line.StartsWith("row", StringComparison.Ordinal))
                {
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (Match p in Pair.Matches(line.Substring(3)))
                    {
                        if (!decl.ContainsKey(p.Groups[1].Value)) throw new ManagementException("Invalid repository row: " + line);
                        row[p.Groups[1].Value] = p.Groups[2].Value;
                    }
                    rows.Add(row);
                }
            }
            if (!nsFound) throw new ManagementException("Invalid namespace");
            if (decl == null) throw new ManagementException("Invalid class");

            // Property names come back spelled as the class declares them.
            string sel = m.Groups[1].Value.Trim();
            var props = sel == "*" ? decl.Keys.ToList() : sel.Split(',').Select(p => p.Trim()).ToList();
            if (props.Any(p => !decl.ContainsKey(p))) throw new ManagementException("Invalid query");
            props = props.Select(p => decl.Keys.First(k => string.Equals(k, p, StringComparison.OrdinalIgnoreCase))).ToList();

            // WHERE: comparisons joined by AND/OR; AND binds tighter, as in WQL.
            var any = new List<List<Match>> { new List<Match>() };
            if (m.Groups[3].Success)
            {
                string where = m.Groups[3].Value;
                int at = 0;
                while (at < where.Length)
                {
                    var c = Condition.Match(where, at);
                    // Operators other than =, <> and != (such as <, >, LIKE or IS NULL), NOT and
                    // parentheses fail here as an invalid query, while WQL accepts them.
                    if (!c.Success || c.Length == 0 || !decl.ContainsKey(c.Groups[1].Value)) throw new ManagementException("Invalid query");
                    any[any.Count - 1].Add(c);
                    if (c.Groups[4].Value.Equals("OR", StringComparison.OrdinalIgnoreCase)) any.Add(new List<Match>());
                    at = c.Index + c.Length;
                }
            }

            var found = new List<ManagementBaseObject>();
            foreach (var row in rows)
            {
                if (!any.Any(all => all.All(c => Holds(row, decl, c)))) continue;
                var mo = new ManagementBaseObject();
                foreach (var p in props)
                    mo.Properties.Items.Add(new PropertyData(p, row.TryGetValue(p, out string text) ? Parse(decl[p], text) : null));
                found.Add(mo);
            }
            return found;
        }

        /// <summary>Compares as text, case-insensitively (as WQL compares strings); null matches nothing.</summary>
        static bool Holds(Dictionary<string, string> row, Dictionary<string, string> decl, Match c)
        {
            string name = c.Groups[1].Value, lit = c.Groups[3].Value;
            if (!row.TryGetValue(name, out string text)) return false;
            if (lit[0] == '\'' || lit[0] == '"') lit = lit.Substring(1, lit.Length - 2);
            bool same = string.Equals(Convert.ToString(Parse(decl[name], text), CultureInfo.InvariantCulture), lit, StringComparison.OrdinalIgnoreCase);
            return c.Groups[2].Value == "=" ? same : !same;
        }

        static object Parse(string type, string text)
        {
            if (text.Length >= 2 && text[0] == '"') text = text.Substring(1, text.Length - 2);
            if (!type.EndsWith("[]", StringComparison.Ordinal)) return Convert.ChangeType(text, Types[type], CultureInfo.InvariantCulture);
            Type t = Types[type.Substring(0, type.Length - 2)];
            var items = text.Split(',');
            var array = Array.CreateInstance(t, items.Length);
            for (int i = 0; i < items.Length; i++) array.SetValue(Convert.ChangeType(items[i], t, CultureInfo.InvariantCulture), i);
            return array;
        }
    }
}
