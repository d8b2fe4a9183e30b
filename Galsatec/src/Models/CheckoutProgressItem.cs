using Galsatec.Managers.i18n;
using Galsatec.Managers.VersionControl;
using Galsatec.Properties;

namespace Galsatec.Models
{
    /// <summary>
    /// A tray item tracking one check-in or check-out of a file on the drive.
    /// </summary>
    public class CheckoutProgressItem : ProgressBaseItem
    {
        internal CheckoutAction Action { get; }
        public string FilePath { get; }

        internal CheckoutProgressItem(CheckoutAction action, string filePath) :
            base(Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info, true)
        {
            Action = action;
            FilePath = filePath;
        }

        /// <summary>
        /// Builds the localised tray text for the current state.
        /// </summary>
        public override string ToString()
        {
            string[] keys = { "action", "file" };
            string[] values = { Action.ToName(true), Path.GetFileName(FilePath) };
            return State switch
            {
                ProgressState.Complete => LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_SUCCESS, keys, values),
                ProgressState.Failed or ProgressState.Aborted => LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_WHOOPS, keys, values),
                _ => $"{values[0]}: {values[1]}"
            };
        }
    }
}
