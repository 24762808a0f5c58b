using System.Windows;
using IxnoLia.UI.Controls.Restore.Models.Apex;

namespace IxnoLia.Pages.Restore
{
    public delegate void RestoreProgressWindowActive(bool active);
    public delegate void SelectionChangedEventHandler(ulong selection);
}
