/*
 * Facts about the running program. SeaAppVersion packs the entry assembly's version one component
 * per byte, major in the top byte, the form CmdInfo sends and CmdInfo.VersionStr reads.
 */
using System;
using System.Reflection;

namespace el7_config.Objects
{
    public static class AppInfo
    {
        public static uint SeaAppVersion()
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version();
            // An unset build or revision is -1; it packs as 0.
            return ((uint)Math.Max(v.Major, 0) & 0xFF) << 24 |
                   ((uint)Math.Max(v.Minor, 0) & 0xFF) << 16 |
                   ((uint)Math.Max(v.Build, 0) & 0xFF) << 8 |
                   ((uint)Math.Max(v.Revision, 0) & 0xFF);
        }
    }
}
