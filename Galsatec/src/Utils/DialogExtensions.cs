using System.Windows.Forms;

namespace Galsatec.Utils;

public static class DialogExtensions
{
    /// <summary>
    /// An empty directory leaves the dialog's own starting folder.
    /// </summary>
    public static void SetInitialDirectory(this FolderBrowserDialog dialog, string directory)
    {
        if (!string.IsNullOrEmpty(directory))
        {
            dialog.InitialDirectory = directory;
        }
    }

    /// <summary>
    /// The tray app has no main window, so the dialog is owned by a hidden topmost form; that keeps
    /// it above other applications' windows.
    /// </summary>
    public static DialogResult ShowDialogOnTop(this CommonDialog dialog)
    {
        using var owner = new Form
        {
            TopMost = true,
            ShowInTaskbar = false
        };
        return dialog.ShowDialog(owner);
    }
}
