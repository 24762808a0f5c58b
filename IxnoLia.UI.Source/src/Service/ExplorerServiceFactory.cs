/*
 * Keeps one explorer service per tree mode, created once with the factory and shared by every
 * caller: Backup mode browses this computer, Restore mode gets a RetrieveExplorerService.
 */
using System.Collections.Generic;

namespace IxnoLia.UI.Source.Service
{
    /// <summary>
    /// Hands out the one explorer service of each mode.
    /// </summary>
    public class ExplorerServiceFactory
    {
        private static readonly ExplorerServiceFactory Instance = new ExplorerServiceFactory();

        private readonly Dictionary<TreeViewModelMode, IExplorerService> _services = new Dictionary<TreeViewModelMode, IExplorerService>
        {
            { TreeViewModelMode.Backup, new BackupExplorerService() },
            { TreeViewModelMode.Restore, new RetrieveExplorerService() }
        };

        public static ExplorerServiceFactory GetInstance()
        {
            return Instance;
        }

        public IExplorerService GetExplorerService(TreeViewModelMode mode)
        {
            // A mode with no entry throws KeyNotFoundException.
            return _services[mode];
        }
    }
}
