/*
 * Judges whether a stream of temperatures is real measurement or a sensor stuck at a constant. It
 * keeps the last 40 temperatures with matching CPU loads and tests their spread on every Add. Once
 * a stream is marked fixed, it stays rejected until the window shows more than 2 °C of spread.
 */
using System;
using System.Collections.Generic;

namespace LanmeLio.SysInfo
{
    // 温度が実測か、固定値を返すだけの計器の返事かを判定する。
    // 機種によっては 27.85 °C (=301.0 K) などで横一線になる。
    //
    // 判定は 2 つ。
    //  1) 整数ケルビンで 25〜31 °C、直近の幅が 0.5 以内なら固定とみなす。
    //  2) 直近 30 点以上の幅が 0.5 以内で、負荷が 5 以上動いたか整数ケルビンなら固定とみなす。
    internal sealed class ThermalJudge
    {
        private readonly List<double> temps = new List<double>();
        private readonly List<double> loads = new List<double>();
        private bool rejected;

        public bool Trusted { get; private set; }
        public string Reason { get; private set; }

        public void Reset() { temps.Clear(); loads.Clear(); rejected = false; Trusted = false; Reason = null; }

        public void Add(double tempC, double cpu)
        {
            // NaN leaves the window unchanged, marks the stream untrusted, and keeps "fixed" as
            // Reason if already rejected.
            if (double.IsNaN(tempC)) { Trusted = false; Reason = rejected ? Reason : "none"; return; }
            // A missing load is stored as 0.
            temps.Add(tempC); loads.Add(double.IsNaN(cpu) ? 0d : cpu);
            if (temps.Count > 40) { temps.RemoveAt(0); loads.RemoveAt(0); }

            double tMin = double.MaxValue, tMax = double.MinValue, cMin = double.MaxValue, cMax = double.MinValue;
            foreach (double t in temps) { tMin = Math.Min(tMin, t); tMax = Math.Max(tMax, t); }
            foreach (double l in loads) { cMin = Math.Min(cMin, l); cMax = Math.Max(cMax, l); }

            if (rejected)
            {
                // いったん拒否したら、実測で動くことを再び観測するまでは戻さない。
                if (tMax - tMin > 2.0) { rejected = false; Reason = null; }
                else { Trusted = false; return; }
            }

            double tk = tempC + 273.15;
            // Flags values that came from whole kelvins, e.g. 27.85 °C is 301.00 K, allowing 0.051
            // for rounding.
            bool kelvin = Math.Abs(tk - Math.Round(tk)) < 0.051;
            bool commonFixed = kelvin && tempC >= 25 && tempC <= 31 && (tMax - tMin) <= 0.5;   // 27.85
            // Needs at least 30 points with flat temperature and either a load swing of 5 or more,
            // or a whole-kelvin value.
            bool sustainedFixed = temps.Count >= 30 && (tMax - tMin) <= 0.5
                               && ((cMax - cMin) >= 5 || kelvin);
            if (commonFixed || sustainedFixed)
            {
                rejected = true; Trusted = false; Reason = "fixed";
            }
            else { Trusted = true; Reason = null; }
        }
    }
}
