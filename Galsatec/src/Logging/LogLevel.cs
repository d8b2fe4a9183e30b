namespace Galsatec.Logging
{
    /// <summary>
    /// An enum is used to describe the severity of each log item
    /// </summary>
    enum LogLevel
    {
        /// <summary>
        /// Underlying values follow declaration order, from Debug as 0 to Crash as 9.
        /// </summary>
        Debug,
        Info,
        Warn,
        Error,
        Special,
        FileSystem,
        Network,
        Shutdown,
        Restore,
        Crash,
    }
}
