using System.Windows.Media;
using H.NotifyIcon;

namespace IxnoLia.UI.Controls.NotifyIcon
{
    /// <summary>
    /// The client's tray icon: H.NotifyIcon's TaskbarIcon (balloons, tool tip, context menu, tray
    /// mouse events), showing a generated placeholder icon. It is created at once, so that it is in
    /// the tray even while the main window was never shown (silent start).
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            IconSource = new GeneratedIconSource
            {
                Text = "IL",
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x6C, 0xB0))
            };
            ToolTipText = IxnoLia.UI.Resources.Resources.Application_Title;
            ForceCreate(false);
        }
    }
}
