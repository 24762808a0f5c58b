/*
 * Callback type that reports whether a backup progress window is open.
 */
using System.Windows;
using IxnoLia.Properties;
using IxnoLia.UI.Controls.Progress;
using IxnoLia.UI.Controls.Progress.ViewModel;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.Pages.Backup
{
    /// <summary>
    /// Raised with true before the upload dialog shows, and false after it closes.
    /// </summary>
    public delegate void BackupProgressWindowActive(bool active);
}
