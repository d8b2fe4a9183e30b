using System.Diagnostics;
using Galsatec.Utils;
using WelriNia.Messages;
using WelriNia.Updater;
using WelriNia.Utils;

using static Galsatec.Settings.SystemSettings;
using static Galsatec.Settings.SystemSettings.Service;

namespace WelriNia.Comms;

/// <summary>
/// The service's side of the app's messages: each one arrives with its argument encrypted, is decrypted and
/// handed to the handler for its id; replies are encrypted and pushed to the app.
/// </summary>
internal class WelriNiaComms
{
    private const string LogTag = "Comms";

    private static WelriNiaCommsServer CommsServer { get; } = new();

    /// <summary>The update image the app asked to install, held until the app has verified it.</summary>
    private static string? UpdateImagePath { get; set; }

    internal delegate void MessageHandler(string arg);

    internal static readonly Dictionary<ServerMessageId, MessageHandler> MessageHandlers = new()
    {
        { ServerMessageId.VersionControlAQS, WindowsRegistry.UpdateVersionControlAQS },
        { ServerMessageId.GalsatecMenuAQS, WindowsRegistry.UpdateGalsatecMenuAQS },
        { ServerMessageId.BookmarksAQS, WindowsRegistry.UpdateBookmarksAQS },
        { ServerMessageId.DuplicateItemAQS, WindowsRegistry.UpdateDuplicateItemAQS },
        { ServerMessageId.DuplicateInAQS, WindowsRegistry.UpdateDuplicateInAQS },
        { ServerMessageId.OfficeOnlineAQS, WindowsRegistry.UpdateOfficeOnlineAQS },
        { ServerMessageId.Office365AQS, WindowsRegistry.UpdateOffice365AQS },
        { ServerMessageId.RefreshDirectoryAQS, WindowsRegistry.UpdateRefreshDirectoryAQS },
        { ServerMessageId.CustomFieldsAQS, WindowsRegistry.UpdateCustomFieldsAQS },
        { ServerMessageId.MashletsAQS, WindowsRegistry.UpdateMashletsAQS },
        { ServerMessageId.OfflineAddAQS, WindowsRegistry.UpdateOfflineAddAQS },
        { ServerMessageId.OfflineRemoveAQS, WindowsRegistry.UpdateOfflineRemoveAQS },
        { ServerMessageId.OfflineUpdateAQS, WindowsRegistry.UpdateOfflineUpdateAQS },
        { ServerMessageId.OfflineUpdateAllAQS, WindowsRegistry.UpdateOfflineUpdateAllAQS },

        { ServerMessageId.GalsatecMenuText, WindowsRegistry.UpdateGalsatecMenuText },
        { ServerMessageId.BookmarkAddMenuText, WindowsRegistry.UpdateBookmarkAddMenuText },
        { ServerMessageId.BookmarkDeleteMenuText, WindowsRegistry.UpdateBookmarkDeleteMenuText },
        { ServerMessageId.CheckInMenuText, WindowsRegistry.UpdateCheckInMenuText },
        { ServerMessageId.CheckOutMenuText, WindowsRegistry.UpdateCheckOutMenuText },
        { ServerMessageId.CheckOutDetailsMenuText, WindowsRegistry.UpdateCheckOutDetailsMenuText },
        { ServerMessageId.DuplicateItemMenuText, WindowsRegistry.UpdateDuplicateItemMenuText },
        { ServerMessageId.DuplicateInMenuText, WindowsRegistry.UpdateDuplicateInMenuText },
        { ServerMessageId.RefreshDirectoryText, WindowsRegistry.UpdateRefreshDirectoryText },
        { ServerMessageId.CustomFieldsText, WindowsRegistry.UpdateCustomFieldsMenuText },
        { ServerMessageId.OfflineAddText, WindowsRegistry.UpdateOfflineAddText },
        { ServerMessageId.OfflineRemoveText, WindowsRegistry.UpdateOfflineRemoveText },
        { ServerMessageId.OfflineUpdateText, WindowsRegistry.UpdateOfflineUpdateText },
        { ServerMessageId.OfflineUpdateAllText, WindowsRegistry.UpdateOfflineUpdateAllText },
        { ServerMessageId.MashletsText, WindowsRegistry.UpdateMashletsText },
        { ServerMessageId.OpenOfficeCloudDocumentWithLocalApp, WindowsRegistry.UpdateOpenOfficeCloudDocumentWithLocalAppMenuText },
        { ServerMessageId.OpenOfficeCloudDocumentWithBrowser, WindowsRegistry.UpdateOpenOfficeCloudDocumentWithBrowserMenuText },

        { ServerMessageId.MountedDrive, HandleMountedDrive },
        { ServerMessageId.StopService, HandleStopService },
        { ServerMessageId.IsBitLockerEnabledRequest, HandleIsBitLockerEnabledRequest },
        { ServerMessageId.RetrieveDeviceIDRequest, HandleRetrieveDeviceIDRequest },
        { ServerMessageId.PathForPidRequest, HandlePathForPidRequest },
        { ServerMessageId.PathForUpdateImage, HandlePathForUpdateImage },
        { ServerMessageId.VerifyUpdateImageResult, HandleVerifyUpdateImageResult },
    };

    public static void Start()
    {
        Logger.Info(LogTag, "Starting");

        CommsServer.OnMessageReceived += CommsServer_OnMessageReceived;

        CommsServer.Start();
    }

    public static void SendToClient(ClientMessageId clientMessageId, string arg)
    {
        var message = new WelriNiaClientMessage(clientMessageId, CryptString.Encrypt(arg));

        CommsServer.SendToClient(message);
    }

    private static void CommsServer_OnMessageReceived(WelriNiaServerMessage message)
    {
        // WARNING: From this point on ALL code assumes the arg is DECRYPTED!
        message.Arg = CryptString.Decrypt(message.Arg);

        if (MessageHandlers.TryGetValue(message.ServerMessageId, out MessageHandler? messageHandler))
        {
            messageHandler(message.Arg);
            return;
        }

        Logger.Warn(LogTag, $"Received unknown message: '{message}'");
    }

    private static void HandleMountedDrive(string driveLetter)
    {
        if (driveLetter.Length != 1)
        {
            Logger.Warn(LogTag, $"Invalid drive letter in mount message: '{driveLetter}'");
            return;
        }

        WindowsRegistry.UpdateGalsatecDrive(driveLetter);
    }

    private static void HandleStopService(string arg)
    {
        Logger.Info(LogTag, "Galsatec app is shutting down service");
        GalsatecBackgroundService.StopService();
    }

    private static void HandleIsBitLockerEnabledRequest(string arg) =>
        SendToClient(ClientMessageId.IsBitLockerEnabled, $"{HelperUtils.IsBitLockerEnabled()}");

    private static void HandleRetrieveDeviceIDRequest(string arg) =>
        SendToClient(ClientMessageId.RetrieveDeviceIDResponse, WindowsRegistry.ReadDeviceID() ?? $"{Pipe.ErrorToken}No device ID");

    private static void HandlePathForPidRequest(string pid) =>
        SendToClient(ClientMessageId.PathForPidResponse, PathForPid(pid));

    /// <summary>
    /// The reply to a path-for-pid request: the pid, a tab, then the path of the process's program or the
    /// error token and the reason.
    /// </summary>
    internal static string PathForPid(string pid)
    {
        try
        {
            using var process = Process.GetProcessById(int.Parse(pid));
            return $"{pid}\t{process.MainModule?.FileName ?? throw new Exception("No main module")}";
        }
        catch (Exception e)
        {
            return $"{pid}\t{Pipe.ErrorToken}{e.Message}";
        }
    }

    private static void HandlePathForUpdateImage(string path)
    {
        Logger.Info(LogTag, $"Asking the app to verify update image: '{path}'");
        UpdateImagePath = path;
        SendToClient(ClientMessageId.VerifyUpdateImageAtPath, path);
    }

    private static void HandleVerifyUpdateImageResult(string result)
    {
        bool started = false;

        if (result == Service.Updater.VerifySuccess && UpdateImagePath != null)
        {
            started = Installer.StartInstaller(UpdateImagePath);
        }
        else
        {
            Logger.Warn(LogTag, $"Update image not installed: '{UpdateImagePath}'. Verify result: '{result}'");
        }

        UpdateImagePath = null;
        SendToClient(ClientMessageId.UpdateInstallerStartResult, $"{started}");
    }
}
