namespace IxnoLia.UI.Controls.NotifyIcon
{
    /// <summary>The picture a tray balloon shows.</summary>
    public enum IconType
    {
        Information,
        Error,
        Refresh,
        Alert
    }
}
