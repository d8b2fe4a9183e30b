// Stand-in for the Ookii.Dialogs.Wpf package, which no package registry serves: its VistaSaveFileDialog, with the
// properties this product sets, handed on to WPF's Microsoft.Win32.SaveFileDialog (the same Vista-style dialog).
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaSaveFileDialog
    {
        public string Title { get; set; }
        public string FileName { get; set; } = "";
        public bool AddExtension { get; set; } = true;
        public string DefaultExt { get; set; } = "";
        public string InitialDirectory { get; set; } = "";
        public string Filter { get; set; } = "";
        public bool OverwritePrompt { get; set; } = true;
        public bool RestoreDirectory { get; set; }

        /// <summary>Shows the dialog, owned by the active window; on OK, FileName holds the chosen path.</summary>
        public bool? ShowDialog()
        {
            var dialog = new SaveFileDialog
            {
                Title = Title,
                FileName = FileName ?? "",
                AddExtension = AddExtension,
                DefaultExt = DefaultExt ?? "",
                InitialDirectory = InitialDirectory ?? "",
                Filter = Filter ?? "",
                OverwritePrompt = OverwritePrompt,
                RestoreDirectory = RestoreDirectory,
            };
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                FileName = dialog.FileName;
            }
            return result;
        }
    }
}
