using Galsatec.Logging;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.IO;

namespace Galsatec.Models
{
    /// <summary>
    /// A share's pointer to another share, shown at the share's root as a shortcut to that share on
    /// the drive. The shortcut file is kept at CachePath in the pointers folder. Two pointers are
    /// the same when they point at the same share.
    /// </summary>
    public class GalsatecPointer : GalsatecFile
    {
        public string CachePath { get; private set; }
        public string DriveLetter { get; private set; }

        public GalsatecPointer(GalsatecShare sharePointer, string driveLetter) : base(isPointerToShare: true)
        {
            ShareId = sharePointer.ShareId;
            ShareName = sharePointer.Name;
            Name = sharePointer.Name + SystemSettings.FileSystem.ShortcutExtension;
            ServerPath = SystemSettings.FileSystem.RemotePathSeparatorString;
            Modified = DateTime.Now;
            CachePath = Path.Combine(SystemSettings.Pointers.Directory, Name);
            IsValid = !string.IsNullOrEmpty(ShareId) && !string.IsNullOrEmpty(sharePointer.Name);

            if (IsValid)
            {
                Invalidate(driveLetter);
            }
        }

        /// <summary>
        /// Points the shortcut at the share on the given drive letter.
        /// </summary>
        public void Invalidate(string driveLetter)
        {
            DriveLetter = driveLetter;
            WriteShortcutFile();
        }

        public void WriteShortcutFile()
        {
            try
            {
                string target = DriveLetter + ShareName;
                GalsatecUtils.CreateShortcut(CachePath, ShareName, target, openTarget: false);
                Size = new FileInfo(CachePath).Length;
            }
            catch (Exception e)
            {
                Logger.e($"GalsatecPointer: Failed to write shortcut for '{ShareName}'. Reason: {e.Message}");
            }
        }

        public override bool Equals(object obj) => obj is GalsatecPointer other && string.Equals(ShareId, other.ShareId);

        public override int GetHashCode() => ShareId?.GetHashCode() ?? 0;
    }
}
