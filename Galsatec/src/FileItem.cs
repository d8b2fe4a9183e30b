/*
 * Defines FileItem, a read-only view of a file or folder with local, server and share paths, size,
 * attributes and a Dokan FileInformation, plus GalsatecContentProvider, which returns a list of
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DokanNet;

namespace Galsatec
{
    public interface FileItem
    {
        string ItemGoogleSuiteLink { get; }
        string ItemFullLocalPath { get; }
        string ItemFullServerPath { get; }
        string ItemShareId { get; }
        string ItemServerPath { get; }
        string ItemName { get; }
        long ItemLength { get; }
        bool ItemIsDirectory { get; }
        bool IsValid { get; }
        bool IsShortcutLink { get; }

        FileAttributes ItemAttributes { get; }
        DateTime ItemDate();
        FileInformation ItemFileInfo();
    }
}

namespace Galsatec.Models
{
    public delegate List<FileItem> GalsatecContentProvider();
}
