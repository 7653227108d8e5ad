using System;

namespace FENRIVIA.RealTime
{
    public static class SDKVersion
    {
        /// <summary>
        /// Version reported by the SDK.
        /// </summary>
        public static Version Version = new Version(2, 0, 0, 0);
    }
}
