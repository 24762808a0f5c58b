namespace IxnoLia.UI.Source
{
    /// <summary>What an explorer shows: this computer's files to back up, or the backed-up catalog to restore from.</summary>
    public enum TreeViewModelMode
    {
        Backup,
        Restore
    }
}
