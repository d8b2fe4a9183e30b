/*
 * Builds Windows Search Advanced Query Syntax strings from small helpers that return plain text
 * and can be nested. Path conditions go through ParentPathStartsWith, which turns a drive location
 * into a starts-with test on System.ItemPathDisplay, and attribute conditions go through
 * HasAttributeInList. And, Or and Not combine the results.
 */
using System.Collections.Generic;
using System.IO;
using Galsatec.Managers.FileSystem;
using Galsatec.Models;

namespace Galsatec.Utils;

internal class AdvancedQuerySyntax
{
    private static readonly string OrOperator = " OR ";
    private static readonly string AndOperator = " AND ";

    public static string Not(string query)
    {
        return "NOT(" + query + ")";
    }

    /// <summary>
    /// Wraps each clause and the whole result in parentheses; for example, And("a", "b") gives ((a)
    /// AND (b)), and no clauses give ().
    /// </summary>
    public static string And(params string[] list)
    {
        // Create array of subclauses wrapped in parentheses
        List<string> pieces = new List<string>();
        foreach (var exp in list)
        {
            pieces.Add($"({exp})");
        }

        string wrapped = string.Join(AndOperator, pieces);
        return $"({wrapped})";
    }

    public static string And(List<string> list)
    {
        return And(list.ToArray());
    }

    /// <summary>
    /// Adds no parentheses; for example, Or("a", "b") gives a OR b, so an Or nested in And relies
    /// on And's wrapping. An empty list gives an empty string.
    /// </summary>
    public static string Or(params string[] list)
    {
        return string.Join(OrOperator, list);
    }

    public static string Or(List<string> list)
    {
        return Or(list.ToArray());
    }

    public static string NoMatch()
    {
        // Tests for a path under a sentinel folder name that real items are not expected to have,
        // giving a condition that matches nothing.
        return ParentPathStartsWith("__NO_MATCH__");
    }

    public static string PathMatches(string path)
    {
        return $"System.ItemPathDisplay:\"{path}\"";
    }

    // Files are normal and directories are folders - attributes can be combiend
    // So, find any item that has Directory attribute and maybe also has Hidden - but no other attributes
    public static string IsDirectory()
    {
        // Directory is 16 and Hidden is 2, so 16 and 18 are the only attribute values listed.
        var hiddenDirectory = FileAttributes.Hidden | FileAttributes.Directory;
        return HasAttributeInList(FileAttributes.Directory, hiddenDirectory);
    }

    // There can be a lot of types of File - Even ReadOnly files have no Normal flag - so we need a way for sut directories
    public static string IsFile(bool allowReadOnly)
    {
        var hiddenFile = FileAttributes.Hidden | FileAttributes.Normal;

        // Normal is 128, Hidden is 2 and ReadOnly is 1, so the list is 128 and 130, plus 129 and
        // 131 when read-only files are allowed.
        if (allowReadOnly)
        {
            var roFile = FileAttributes.ReadOnly | FileAttributes.Normal;
            var roHiddenFile = hiddenFile | FileAttributes.ReadOnly;
            return HasAttributeInList(FileAttributes.Normal, hiddenFile, roFile, roHiddenFile);
        }

        return HasAttributeInList(FileAttributes.Normal, hiddenFile);
    }

    public static string HasExtension(string extension)
    {
        // A leading *. is kept as is; anything else gets * prepended, so .txt becomes *.txt and
        // txt becomes *txt.
        if (extension.StartsWith("*."))
        {
            return extension;
        }

        return $"*{extension}";
    }

    public static string HasExtensionInList(params string[] list)
    {
        List<string> pieces = new List<string>();
        foreach (var str in list)
        {
            pieces.Add(HasExtension(str));
        }

        return Or(pieces);
    }

    public static string HasExtensionInList(List<string> list)
    {
        return HasExtensionInList(list.ToArray());
    }

    public static string IsWithinGalsatecDrive()
    {
        // With an empty path, the prefix is whatever DriveUtils.DrivePathForPath returns for an
        // empty path.
        return ParentPathStartsWith("");
    }

    public static string IsRootedInShare(GalsatecShare share)
    {
        var MyFilesSharePath = FileSystemManager.PathForShareName(share.Name);
        // A share with no resolved path falls back to the empty path, so the condition becomes
        // that prefix plus a separator.
        return ParentPathStartsWith(MyFilesSharePath ?? "", true);
    }

    public static string IsRootedInShare(List<GalsatecShare> shares)
    {
        List<string> list = new List<string>();
        foreach (var share in shares)
        {
            var MyFilesSharePath = FileSystemManager.PathForShareName(share.Name);
            list.Add(ParentPathStartsWith(MyFilesSharePath ?? "", true));
        }

        return Or(list);
    }

    public static string IsOfflineFilesDirectoryOrWithin()
    {
        return ParentPathStartsWith(FileSystemManager.OfflineFilesDir.ItemName ?? "");
    }

    public static string IsInOfflineFilesDirectoryOnly()
    {
        // This pattern matches items at least two levels below the offline folder; negating it
        // inside the rooted test leaves only the folder's direct children.
        var offlineChildren = $"System.ItemPathDisplay:~\"{DriveUtils.DrivePathForPath(FileSystemManager.OfflineFilesDir.ItemName!)}{Path.DirectorySeparatorChar}*{Path.DirectorySeparatorChar}*\"";
        var rooted = IsRootedInOfflineFilesDirectory();
        return And(rooted, Not(offlineChildren));
    }

    public static string IsRootedInOfflineFilesDirectory()
    {
        return ParentPathStartsWith(FileSystemManager.OfflineFilesDir.ItemName ?? "", true);
    }

    public static string IsOfflineFilesDirectory()
    {
        return PathMatches(DriveUtils.DrivePathForPath(FileSystemManager.OfflineFilesDir.ItemFullLocalPath));
    }

    public static string IsBookmarkDirectoryOrWithin()
    {
        return ParentPathStartsWith(FileSystemManager.BookmarksDir.ItemName ?? "");
    }

    public static string IsRootedInBookmarkDirectory()
    {
        return ParentPathStartsWith(FileSystemManager.BookmarksDir.ItemName ?? "", true);
    }

    // Matches any path that starts with 'path' provided
    private static string ParentPathStartsWith(string path, bool appendDirectorySeparator = false)
    {
        // ~< is the AQS starts-with operator. Appending the separator limits matches to items
        // inside the folder, leaving out the folder itself and siblings that share its name as a
        // prefix, such as Docs2 next to Docs.
        if (appendDirectorySeparator)
        {
            return $"System.ItemPathDisplay:~<\"{DriveUtils.DrivePathForPath(path) + Path.DirectorySeparatorChar}\"";
        }
        else
        {
            return $"System.ItemPathDisplay:~<\"{DriveUtils.DrivePathForPath(path)}\"";
        }
    }

    private static string HasAttributeInList(params FileAttributes[] list)
    {
        // We have to explicity cast it to an int
        List<string> pieces = new List<string>();
        foreach (var attr in list)
        {
            // The cast writes each attribute as its number rather than its enum name, such as
            // Directory.
            pieces.Add($"{(int) attr}");
        }

        return $"System.FileAttributes:({Or(pieces)})";
    }
}
