/*
 * Declares a source-generated regex matching a leading run of "..", "\\" or spaces.
 */
namespace FolderMerge;

partial class PathVerificationManager {
    [System.Text.RegularExpressions.GeneratedRegex(@"^(\.\.|\\\\| )+")]
    private static partial System.Text.RegularExpressions.Regex GeneratePath();
}
