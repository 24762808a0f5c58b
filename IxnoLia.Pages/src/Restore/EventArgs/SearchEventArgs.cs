    /*
     * Holds a search text and whether that search is still running.
     */
    namespace IxnoLia.Pages.Restore.EventArgs
    {
        public class SearchEventArgs
        {
            public string SearchText { get; set; }
            public bool SearchIsInProgress { get; set; }
        }
    }
