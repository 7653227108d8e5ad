namespace FENRIVIA.RealTime
{
    /// <summary>
    /// Limits of the connection settings.
    /// </summary>
    public static class Threshold
    {
        /// <summary>
        /// Channel numbers a behaviour may send on; the channel count is at most 31.
        /// </summary>
        public static class Channel
        {
            public const int Min = 0;
            public const int Max = 30;
        }
    }
}
