/*
 * Declares the settings callbacks for a change notice, a UPN lookup result, a new drive letter and
 * the previous cache location.
 */
namespace Galsatec.Settings
{
    public delegate void AsynchronousSettingChangedCallback();
    public delegate void WindowsUserUPNCallback(bool success, string upnName);
    public delegate void OnDriveLetterChanged(string newDriveLetter);
    public delegate void OnCacheLocationChanged(string oldCacheLocation);
}
