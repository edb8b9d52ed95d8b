namespace XLRaterContracts.Licensing
{

    /// <summary>
    /// Process-wide settable state. Its defaults describe an unlicensed base edition with zero days
    /// left, and a null Edition makes IsAiEdition false.
    /// </summary>
    public static class LicenseState
    {
        /// <summary>
        /// True if the current session has a valid license.
        /// </summary>
        public static bool IsValid { get; set; } = false;

        /// <summary>
        /// "base" or "ai".
        /// </summary>
        public static string Edition { get; set; } = "base";

        /// <summary>
        /// Days remaining on the current license (int.MaxValue for perpetual/offline AI).
        /// </summary>
        public static int DaysLeft { get; set; } = 0;

        /// <summary>
        /// Convenience — is this an AI/pro edition.
        /// </summary>
        public static bool IsAiEdition => Edition?.ToLower() == "ai";
    }
}
