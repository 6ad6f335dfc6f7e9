using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>Links to lanmelio.com pages, with query parameters that never carry a serial number.</summary>
    internal static class SiteLinks
    {
        private const string Site = "https://lanmelio.com/";

        /// <summary>"https://lanmelio.com/page?k=v&amp;..."; no '?' when the map is null or empty.</summary>
        public static string Go(string page, Dictionary<string, string> query)
        {
            string url = Site + (page ?? "").TrimStart('/');
            if (query == null || query.Count == 0) return url;
            return url + "?" + string.Join("&", query.Select(kv =>
                Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)).ToArray());
        }

        /// <summary>Key/value pairs; a pair whose value is null is left out.</summary>
        public static Dictionary<string, string> P(params string[] kv)
        {
            return With(null, kv);
        }

        /// <summary>A copy of the base map plus the pairs; pairs with a null value are skipped.</summary>
        public static Dictionary<string, string> With(Dictionary<string, string> baseMap, params string[] kv)
        {
            var map = baseMap == null ? new Dictionary<string, string>() : new Dictionary<string, string>(baseMap);
            for (int i = 0; i + 1 < kv.Length; i += 2)
                if (kv[i + 1] != null) map[kv[i]] = kv[i + 1];
            return map;
        }

        /// <summary>Maker and model of the PC, so the page can suggest parts that fit it.</summary>
        public static Dictionary<string, string> Machine(MachineInfo m)
        {
            return P("maker", m.Maker, "model", m.FriendlyModel);
        }

        /// <summary>A number as invariant text ("54", "2.5").</summary>
        public static string Num(double v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }
    }
}
