using WelriNia.Utils;

namespace WelriNia.Updater;

internal class Installer
{
    internal static bool StartInstaller(string updateImagePath)
    {
        try
        {
            ProcessLauncher.StartProcessAndBypassUAC(updateImagePath);
            return true;
        }
        catch (Exception e)
        {
            Logger.Error("Installer", $"Failed to launch installer. Reason:\n{e}");
            return false;
        }
    }
}
