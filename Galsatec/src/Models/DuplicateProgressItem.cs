using Galsatec.Managers.i18n;
using Galsatec.Properties;

namespace Galsatec.Models
{
    /// <summary>
    /// A tray item tracking one Duplicate or Duplicate In of a file on the drive.
    /// </summary>
    public class DuplicateProgressItem : ProgressBaseItem
    {
        public string FilePath { get; }
        internal DuplicateEntryType Type { get; }

        public string DisplayName => Path.GetFileName(FilePath);

        internal DuplicateProgressItem(string filePath, DuplicateEntryType type) :
            base(Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info, true)
        {
            FilePath = filePath;
            Type = type;
        }

        /// <summary>
        /// Builds the localised tray text for the current state.
        /// </summary>
        public override string ToString()
        {
            return State switch
            {
                ProgressState.Failed or ProgressState.Aborted => LocaliseManager.LocaliseUsingKeyValue(Strings.DUPLICATE_ITEM_INVALID, "file", DisplayName),
                ProgressState.Complete => $"{Strings.DUPLICATE}: {DisplayName}",
                _ => LocaliseManager.LocaliseUsingKeyValue(Strings.DUPLICATING_ITEM, "file", DisplayName)
            };
        }
    }
}
