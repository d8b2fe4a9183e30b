/*
 * Declares the parameterless callback invoked when the download activity window closes.
 */
using Galsatec.Models;

namespace Galsatec.UI
{
    public delegate void DownloadActivityWindowClosedCallback();
}
