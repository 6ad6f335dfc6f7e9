namespace LanmeLio.Kit
{
    /// <summary>Who this program is: set once at start, read for captions and the log folder.</summary>
    internal static class AppInfo
    {
        public static string ProductName { get; private set; }

        /// <summary>Names the program's folder under LocalApplicationData\LanmeLio.</summary>
        public static string AppId { get; private set; }

        public static string Version { get; private set; }

        public static void Init(string productName, string appId, string version)
        {
            ProductName = productName;
            AppId = appId;
            Version = version;
        }
    }
}
