namespace Alpha.Logging
{
    /// <summary>
    /// Enum for logger levels.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Lowest level of logger.
        /// </summary>
        Verbose = 0,
        /// <summary>
        /// Level 1 logger level.
        /// </summary>
        Debug = 1,
        /// <summary>
        /// Level 2 logger level.
        /// </summary>
        Information = 2,
        /// <summary>
        /// Level 3 logger level.
        /// </summary>
        Warning = 3,
        /// <summary>
        /// Level 4 logger level.
        /// </summary>
        Error = 4,
        /// <summary>
        /// Level 5 logger level.
        /// </summary>
        Fatal = 5
    }
}
