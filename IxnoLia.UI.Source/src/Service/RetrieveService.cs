using System;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// The client's side of a retrieve (restore): preparing the agent for a new retrieve, its
    /// selection rules and their count.
    /// </summary>
    public class RetrieveService
    {
        private static readonly RetrieveService _instance = new RetrieveService();

        public event Action OnPrepareRetrieveStart;
        public event Action OnPrepareRetrieveComplete;

        public static RetrieveService Instance
        {
            get { return _instance; }
        }

        private static IAgentServiceApi Api
        {
            get { return SoapAgentServiceApi.GetInstance(); }
        }

        /// <summary>Whether the agent's file cache still matches the catalog (no backup since the last prepare).</summary>
        public bool IsRetrieveFileCacheValid
        {
            get { return Api.IsRetrieveFileCacheValid(); }
        }

        /// <summary>The number of files the selections restore.</summary>
        public ulong SelectionCount
        {
            get { return Api.GetRestoreFileSelectionSummary().nFilesSelected; }
        }

        public void InitializeRetrieve()
        {
            PrepareRetrieve();
        }

        public void PrepareRetrieve()
        {
            ForcePrepareRetrieve();
        }

        /// <summary>Starts a new retrieve: the agent clears the selections and options and refreshes its file cache.</summary>
        public void ForcePrepareRetrieve()
        {
            Action start = OnPrepareRetrieveStart;
            if (start != null)
            {
                start();
            }
            try
            {
                Api.PrepareRetrieve();
            }
            finally
            {
                Action complete = OnPrepareRetrieveComplete;
                if (complete != null)
                {
                    complete();
                }
            }
        }

        public void ClearRetrieveRules()
        {
            Api.ClearRestoreSelections();
        }
    }
}
