namespace XLRater.Common
{
    /// <summary>
    /// Tells whether the add-in is writing data to sheets itself: set SuspendSync before a bulk write
    /// and call ResumeSync with the sheets written once it is done.
    /// </summary>
    public static class LiveDataSync
    {
        /// <summary>
        /// Static, so one flag serves the whole add-in. Every set should be paired with a
        /// ResumeSync call.
        /// </summary>
        public static bool SuspendSync { get; set; }

        public static void ResumeSync(params string[] sheetNames)
        {
            SuspendSync = false;
        }
    }
}
