/*
 * Enumerates the answers to a file-exists conflict, from stopping to replacing all.
 */
namespace Galsatec.UI
{
    public enum FileExistsResponse
    {
        None,
        Stop,
        Skip,
        SkipAll,
        Replace,
        ReplaceAll,
        Error
    }
}
