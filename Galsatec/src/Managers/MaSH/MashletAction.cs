namespace Galsatec.Managers.MaSH
{
    /// <summary>
    /// Enumerated types for each action which can be returned from the Mashlet service
    /// </summary>
    public enum MashletAction
    {
        /// <summary>
        /// None is the default value 0, so an unset action reads as a silent exit.
        /// </summary>
        None,       // Silent exit - i.e. 'close' was called on the window
        Alert,      // Show an alert on screen
        Navigate,   // Navigate to a URL
        Download,   // Download a URL from Galsatec
        File,       // Return some HTML contained within a file
        Error,      // Exit with an error message
        Cancelled,  // Case when a user canceled the current operation
    }
}
