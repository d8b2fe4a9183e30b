/*
 * Enumerates the kinds of action this program can carry out; each action class passes one of these
 * values to its base constructor to tag itself.
 */
using OsInfo;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Condition
{
    public enum GalsatecAction
    {
        None,
        UILevel,
        Execute,
        Help,
        Info,
        Copy,
        Delete,
        DeleteOnReboot,
        Message,
        Reboot,
        PendingReboot,
        Kill,
        SetDefault,
        DokanyRegistry,
        RestartExplorer,
        AdminAction,
        ServerOS,
        CacheMSI,
        DeleteCachedMSI,
        CustomHeaders
    }
}
