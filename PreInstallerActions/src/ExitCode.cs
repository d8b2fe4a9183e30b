/*
 * Numeric results that the custom actions return to their caller.
 */
namespace PreInstallerActions
{
    public enum ExitCode
    {
        Success = 0,
        /// <summary>
        /// Returned when a running process blocks installation or cannot be killed.
        /// </summary>
        Retry = 1618,
        SoftReboot = 3010,
        HardReboot = 1641,
        UserCancelled = 1602,
        FatalError = 1603
    }
}
