namespace Galsatec.Managers.Process
{
    enum ProcessFilterType
    {
        /// <summary>
        /// None is the default value, so unset filtering allows all processes.
        /// </summary>
        None,       // No filter - all processes are allowed
        BlackList,  // Processes are rejected
        WhiteList,  // Only allow specific processes
    }
}
