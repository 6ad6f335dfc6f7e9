using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace LanmeLio.Kit
{
    /// <summary>
    /// WMI queries as plain rows of property name to raw value. Safe to call from any thread;
    /// the error of the last query is kept per thread.
    /// </summary>
    internal static class Wmi
    {
        [ThreadStatic] private static string lastError;

        /// <summary>Null after a query that ran, the error message after one that failed.</summary>
        public static string LastError { get { return lastError; } }

        /// <summary>Never null: a failed or timed-out query gives an empty list.</summary>
        public static List<Dictionary<string, object>> Query(string scope, string wql, int timeoutMs)
        {
            var rows = new List<Dictionary<string, object>>();
            try
            {
                var sc = new ManagementScope(scope);
                var q = new ObjectQuery(wql);
                var opt = new EnumerationOptions();
                opt.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                opt.ReturnImmediately = true;
                opt.Rewindable = false;
                using (var searcher = new ManagementObjectSearcher(sc, q, opt))
                using (ManagementObjectCollection found = searcher.Get())
                {
                    foreach (ManagementBaseObject mo in found)
                    {
                        using (mo)
                        {
                            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (PropertyData p in mo.Properties) row[p.Name] = p.Value;
                            rows.Add(row);
                        }
                    }
                }
                lastError = null;
                return rows;
            }
            catch (Exception ex)
            {
                // Errors surface while enumerating; rows read before one are dropped too.
                lastError = ex.Message;
                return new List<Dictionary<string, object>>();
            }
        }

        private static object Get(IDictionary<string, object> row, string key)
        {
            object v;
            return row != null && row.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>Trimmed text, or null when missing or blank.</summary>
        public static string Str(IDictionary<string, object> row, string key)
        {
            object v = Get(row, key);
            string s = v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>Any integer type (unsigned ones stay positive) or a char16.</summary>
        public static long? Long(IDictionary<string, object> row, string key)
        {
            return ToLong(Get(row, key));
        }

        private static long? ToLong(object v)
        {
            switch (v)
            {
                case null: return null;
                case long l: return l;
                case int i: return i;
                case short sh: return sh;
                case sbyte sb: return sb;
                case ulong ul: return ul <= long.MaxValue ? (long)ul : (long?)null;
                case uint ui: return ui;
                case ushort us: return us;
                case byte b: return b;
                case char c: return c;
                default: return null;
            }
        }

        public static bool? Bool(IDictionary<string, object> row, string key)
        {
            return Get(row, key) as bool?;
        }

        /// <summary>A numeric array such as uint16[]; an empty array, never null.</summary>
        public static long[] Longs(IDictionary<string, object> row, string key)
        {
            var list = new List<long>();
            if (Get(row, key) is Array items)
            {
                foreach (object o in items)
                {
                    long? n = ToLong(o);
                    if (n.HasValue) list.Add(n.Value);
                }
            }
            return list.ToArray();
        }
    }
}
