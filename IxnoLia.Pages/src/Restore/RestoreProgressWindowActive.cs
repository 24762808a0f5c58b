/*
 * Declares delegates for restore window activity and selection changes.
 */
using System.Windows;

namespace IxnoLia.Pages.Restore
{
    public delegate void RestoreProgressWindowActive(bool active);
    public delegate void SelectionChangedEventHandler(ulong selection);
}
