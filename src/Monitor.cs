/*
 * Declares a disposable contract for sources of live samples, plus a few extra icon code points.
 */
using System;

namespace LanmeLio.SysInfo
{
    internal interface ISampleSource : IDisposable
    {
        void Prime();
        LiveSample Read();
    }

    internal static class MoreGlyphs
    {
        public const string Gpu = "\uE7FC";
        public const string Ethernet = "\uE839";
        public const string Network = "\uEC05";
        public const string Memory = "\uE964";
    }
}
