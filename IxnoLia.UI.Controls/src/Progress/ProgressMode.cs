namespace IxnoLia.UI.Controls.Progress
{
    /// <summary>The kind of transfer the progress is followed for.</summary>
    public enum ProgressMode
    {
        Backup,
        Retrieve
    }
}
