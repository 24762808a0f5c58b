/*
 * Runs backup and restore end to end through the client's explorer view models, the backup and
 * retrieve services and the progress controller, with a new agent and temp folder for each test.
 * Ticks in an explorer reach the agent only through the handlers that JoinBackup or JoinRestore
 * attach to its CurrentSelections, so a test joins before it ticks anything. A transfer is started
 * on the agent API and then waited on through Follow, which listens for the progress controller's
 * success or failure event. BackupService, RetrieveService and ProgressController are reached
 * through process-wide instances, so any handler a test adds to them is removed once it has
 * served.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Controls.Progress;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Selection;
using IxnoLia.UI.Source.Service;
using IxnoLia.UI.Source.SOAP.Protocol;
using IxnoLia.UI.Source.Utils;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>
    /// A4, A5: backing up and restoring through the client's explorer view models, services and
    /// progress controller (as BackupTreeControl, RestoreTreeControl and the confirmation windows
    /// join them), against the agent stand-in.
    /// </summary>
    public class ClientBackupRestoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own agent, which
        /// Dispose shuts down.
        /// </summary>
        private readonly AgentStandIn _agent = new AgentStandIn();
        /// <summary>
        /// Test files go under a "data" subfolder, so navigating to this root lists "data" as an
        /// item that can be ticked as a whole.
        /// </summary>
        private readonly string _root = Repo.TempFolder();

        public void Dispose() => _agent.Dispose();

        private string Data => Path.Combine(_root, "data");

        /// <summary>
        /// Creates missing parent folders, so nested names such as sub/b.doc work. The full path it
        /// returns is what the restore explorer's Path is later compared with.
        /// </summary>
        private string Write(string name, string text)
        {
            string path = Path.Combine(Data, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The same mode goes to both the factory and the view model, so the explorer and its
        /// service agree on whether they browse for backup or restore.
        /// </summary>
        private static ExplorerWindowViewModel Explorer(TreeViewModelMode mode) =>
            new ExplorerWindowViewModel(ExplorerServiceFactory.GetInstance().GetExplorerService(mode), mode);

        /// <summary>
        /// Version counts among items of the same name in listing order. In a restore listing, 0 is
        /// the newest backed-up version and 1 the one before it, as the two-backup tests show.
        /// ElementAt throws if there are fewer matches.
        /// </summary>
        private static ExplorerItemViewModel Item(ExplorerWindowViewModel explorer, string name, int version = 0) =>
            explorer.CurrentItems.Where(item => item.Name == name).ElementAt(version);

        /// <summary>What BackupTreeControl hands on to the agent.</summary>
        private void JoinBackup(FileSelectionList selections)
        {
            // Backup rules take no date, so the date argument of file events is dropped.
            selections.FileAdded += (path, tDate) => _agent.Api.IncludeBackupFile(path);
            selections.FileRemoved += (path, tDate) => _agent.Api.ExcludeBackupFile(path);
            selections.FolderAdded += path => _agent.Api.IncludeBackupFolder(path);
            selections.FolderRemoved += path => _agent.Api.ExcludeBackupFolder(path);
        }

        /// <summary>What RestoreTreeControl hands on to the agent.</summary>
        private void JoinRestore(FileSelectionList selections)
        {
            // The date of the first entry is read once, at join time, and every later folder tick
            // uses it. File ticks use the date the selection supplies instead. Indexing entry 0
            // throws if nothing has been backed up, so this is called only after a backup.
            uint firstBackup = _agent.Api.GetBackupDates().dateArray[0].date;
            selections.FileAdded += (path, tDate) => _agent.Api.IncludeRestoreFile(path, tDate);
            selections.FileRemoved += (path, tDate) => _agent.Api.ExcludeRestoreFile(path, tDate);
            selections.FolderAdded += path => _agent.Api.IncludeRestoreFolder(path, firstBackup);
            selections.FolderRemoved += path => _agent.Api.ExcludeRestoreFolder(path);
        }

        /// <summary>A restore explorer joined as RestoreTreeControl joins it, on a retrieve just prepared.</summary>
        private ExplorerWindowViewModel RestoreExplorer()
        {
            // The retrieve is prepared before the explorer is built, so the explorer loads its
            // view from a fresh retrieve.
            RetrieveService.Instance.InitializeRetrieve();
            ExplorerWindowViewModel restore = Explorer(TreeViewModelMode.Restore);
            JoinRestore(restore.CurrentSelections);
            return restore;
        }

        /// <summary>Follows the transfer as the confirmation windows do; true on OnProgressSuccess.</summary>
        private static bool Follow(ProgressMode mode)
        {
            // TrySetResult is used so a second ending event is ignored instead of throwing.
            var ended = new TaskCompletionSource<bool>();
            Action<ProgressMode> success = done => ended.TrySetResult(true);
            Action<ProgressMode, uint> failure = (done, code) => ended.TrySetResult(false);
            // The handlers are attached before StartProgress, so an ending that arrives at once is
            // not missed.
            ProgressController progress = ProgressController.GetInstance();
            progress.OnProgressSuccess += success;
            progress.OnProgressFailure += failure;
            try
            {
                progress.StartProgress(mode);
                // If neither event comes within 30 seconds the assert fails the test; otherwise
                // the result tells success (true) from failure (false).
                Assert.True(ended.Task.Wait(TimeSpan.FromSeconds(30)));
                return ended.Task.Result;
            }
            finally
            {
                // The controller is shared by every test, so leaving these handlers attached would
                // let later transfers complete this test's stale source.
                progress.OnProgressSuccess -= success;
                progress.OnProgressFailure -= failure;
            }
        }

        private void BackUp()
        {
            // Following makes sense only once the agent has accepted the start, so a refused start
            // fails here.
            Assert.True(_agent.Api.StartBackup());
            Assert.True(Follow(ProgressMode.Backup));
        }

        [Fact]
        public void AFolderPickedInTheBackupExplorerIsBackedUpAndShownInTheRestoreExplorerWithItsDate()
        {
            string a = Write("a.txt", "one");
            Write(Path.Combine("sub", "b.doc"), "bee");
            // skip.tmp is written so that it can be unticked later; it must not reach the backup.
            Write("skip.tmp", "x");
            ExplorerWindowViewModel backup = Explorer(TreeViewModelMode.Backup);
            JoinBackup(backup.CurrentSelections);

            // Ticking "data" at the root fires FolderAdded, which includes the whole folder as a
            // backup rule.
            backup.NavigateAndAddToHistory("root", _root);
            Item(backup, "data").IsChecked = true;
            backup.NavigateAndAddToHistory("data", Data);
            // Unticking a file inside the ticked folder fires FileRemoved, which excludes just
            // that file.
            Item(backup, "skip.tmp").IsChecked = false;
            var scanned = new TaskCompletionSource<bool>();
            Action<bool> complete = refreshToBase => scanned.TrySetResult(refreshToBase);
            // The handler is attached before StartScan, so a scan that finishes quickly still
            // completes the source. It is removed afterward because BackupService is shared.
            BackupService.Instance.OnScanComplete += complete;
            BackupService.Instance.StartScan(true);
            Assert.True(scanned.Task.Wait(TimeSpan.FromSeconds(30)));
            BackupService.Instance.OnScanComplete -= complete;
            BackUp();
            ExplorerWindowViewModel restore = Explorer(TreeViewModelMode.Restore);
            restore.NavigateAndAddToHistory("data", Data);

            // Folders are listed before files. The unticked file is still shown in the backup
            // explorer.
            Assert.Equal(new[] { "sub", "a.txt", "skip.tmp" }, backup.CurrentItems.Select(item => item.Name));
            Assert.Equal(new[] { true, true, false }, backup.CurrentItems.Select(item => item.IsChecked));
            // Two files of 3 bytes each ("one" and "bee") give 2 files and 6 bytes; the excluded
            // skip.tmp is not counted.
            Assert.Equal((2UL, 6UL), (BackupService.Instance.SetFileCount, BackupService.Instance.SetSize));
            uint date = Assert.Single(_agent.Api.GetBackupDates().dateArray).date;
            // The restore explorer lists only what was backed up, so skip.tmp is absent.
            Assert.Equal(new[] { "sub", "a.txt" }, restore.CurrentItems.Select(item => item.Name));
            // The shown date is the backup's date converted from the agent's format, turned to
            // local time and formatted.
            Assert.Equal(DateTimeFormatter.FormatFriendlyDateTime(TdateConverter.FromTdate(date).ToLocalTime()), Item(restore, "a.txt").BackupDate);
            Assert.Equal(FileSizeFormatter.Format(3), Item(restore, "a.txt").Size);
            Assert.Equal(Data, restore.ExpandTo(Data).Path);
            Assert.Equal(a, Item(restore, "a.txt").Path);
        }

        [Fact]
        public void FilesAndAFolderPickedInTheRestoreExplorerAreSummedAndRestoredIntoAnAlternateFolder()
        {
            string a = Write("a.txt", "aaa");
            string b = Write(Path.Combine("sub", "b.doc"), "bee");
            // c.jpg holds 7 bytes, so summing it by mistake would show in the 6-byte total.
            Write(Path.Combine("sub", "c.jpg"), "seven77");
            // The folder is included directly on the API; only the restore side goes through an
            // explorer here.
            _agent.Api.IncludeBackupFolder(Data);
            BackUp();
            ExplorerWindowViewModel restore = RestoreExplorer();

            restore.NavigateAndAddToHistory("data", Data);
            Item(restore, "a.txt").IsChecked = true;
            // Ticking the folder selects all of its contents; c.jpg is then unticked from inside
            // it.
            Item(restore, "sub").IsChecked = true;
            restore.NavigateAndAddToHistory("sub", Path.Combine(Data, "sub"));
            Item(restore, "c.jpg").IsChecked = false;
            // The summary is taken before the retrieve runs, so it reflects the selection alone:
            // a.txt (3) plus b.doc (3) gives 2 files and 6 bytes.
            CNSSelectionStatus summary = _agent.Api.GetRestoreFileSelectionSummary();
            string alternate = Repo.TempFolder();
            _agent.Api.SetAlternateRestorePath(alternate, true);
            Assert.True(_agent.Api.StartRetrieve());

            Assert.True(Follow(ProgressMode.Retrieve));
            Assert.Equal(2UL, RetrieveService.Instance.SelectionCount);
            Assert.Equal((2UL, 6UL), (summary.nFilesSelected, summary.nSizeSelected));
            Assert.Equal("6 bytes", FileSizeFormatter.Format(summary.nSizeSelected));
            Assert.True(FileUtil.DriveExist(a, FileUtil.GetDrives()));
            // In the sub listing, b.doc stays ticked and c.jpg, unticked above, stays unticked.
            Assert.Equal(new[] { true, false }, restore.CurrentItems.Select(item => item.IsChecked));
            // Removes the path root of the original and puts the rest under the alternate folder;
            // for example /tmp/x/data/a.txt becomes alternate/tmp/x/data/a.txt.
            string Restored(string original) => Path.Combine(alternate, original.Substring(Path.GetPathRoot(original).Length));
            Assert.Equal("aaa", File.ReadAllText(Restored(a)));
            Assert.Equal("bee", File.ReadAllText(Restored(b)));
            // Only two files land in the alternate folder, so the unticked c.jpg was not restored.
            Assert.Equal(2, Directory.GetFiles(alternate, "*", SearchOption.AllDirectories).Length);
        }

        [Theory]
        [InlineData(false, "second", "first")]
        [InlineData(true, "first", null)]
        public void AnOlderVersionRestoredOverTheFileOverwritesItOrIsRestoredBesideIt(bool overwrite, string expected, string duplicate)
        {
            string a = Write("a.txt", "first");
            _agent.Api.IncludeBackupFile(a);
            BackUp();
            // The second backup holds "second", so version 0 has that text and version 1 has
            // "first".
            File.WriteAllText(a, "second");
            BackUp();
            ExplorerWindowViewModel restore = RestoreExplorer();

            restore.NavigateAndAddToHistory("data", Data);
            // The older version is ticked, so its text shows which way the restore went.
            Item(restore, "a.txt", version: 1).IsChecked = true;
            _agent.Api.SetReplaceExisting(overwrite);
            Assert.True(_agent.Api.StartRetrieve());

            Assert.True(Follow(ProgressMode.Retrieve));
            Assert.Equal(new[] { false, true }, restore.CurrentItems.Select(item => item.IsChecked));
            // When the replace setting is off, the current file keeps "second" and the older text
            // goes to a numbered copy beside it. When it is on, the file is overwritten with
            // "first" and no copy is made.
            Assert.Equal(expected, File.ReadAllText(a));
            string copy = Path.Combine(Data, "a (1).txt");
            Assert.Equal(duplicate, File.Exists(copy) ? File.ReadAllText(copy) : null);
        }

        [Fact]
        public void AFolderTicksTheNewestVersionOnlyAndTheTicksFollowTheAgentOnceASearchIsCleared()
        {
            string a = Write("a.txt", "first");
            _agent.Api.IncludeBackupFile(a);
            BackUp();
            File.WriteAllText(a, "second");
            BackUp();
            RetrieveService retrieve = RetrieveService.Instance;
            ExplorerWindowViewModel restore = RestoreExplorer();

            restore.NavigateAndAddToHistory("root", _root);
            // Ticking "data" at the root selects the folder, which ticks only the newest of
            // a.txt's two versions.
            Item(restore, "data").IsChecked = true;
            restore.NavigateAndAddToHistory("data", Data);
            // The folder's own item is fetched once and read again after clearing, to see whether
            // its tick followed.
            ExplorerItemViewModel folder = restore.ExpandTo(Data);
            // This records, in order, the newest version's tick, the older version's tick and the
            // folder's tick.
            bool[] ticked = restore.CurrentItems.Select(item => item.IsChecked).Append(folder.IsChecked).ToArray();
            ulong tickedCount = retrieve.SelectionCount;
            retrieve.ClearRetrieveRules(); // a search started or cleared (SearchResultsControl.ClearSelections)
            restore.ReloadSelections(); // the tree shown again (RestoreTreeControl.RefreshCurrentDirectory)
            bool[] cleared = restore.CurrentItems.Select(item => item.IsChecked).Append(folder.IsChecked).ToArray();
            ulong clearedCount = retrieve.SelectionCount;
            // After the rules are cleared, a single manual tick brings the count from 0 back to 1,
            // so the count follows the agent again.
            Item(restore, "a.txt").IsChecked = true;

            // the newest version, the older one, the folder in the tree
            Assert.Equal(new[] { true, false, true }, ticked);
            Assert.Equal(new[] { false, false, false }, cleared);
            Assert.Equal((1UL, 0UL, 1UL), (tickedCount, clearedCount, retrieve.SelectionCount));
        }

        [Fact]
        public void ACancelledUploadLeavesNothingInTheCatalogAndANewRetrieveStartsWithNoSelection()
        {
            // The bandwidth limit slows the upload, so the cancel lands while the large file is
            // still being sent.
            _agent.WriteFile("UserPrefs.xml", "<UserPrefs><BandwidthLimit>100000</BandwidthLimit></UserPrefs>");
            Write("small.txt", "s");
            _agent.Api.IncludeBackupFolder(Data);
            BackUp();
            // A restore selection is added before the second backup. This checks that
            // PrepareRetrieve later starts with no selection.
            _agent.Api.IncludeRestoreFile(Path.Combine(Data, "small.txt"), _agent.Api.GetBackupDates().dateArray[0].date);
            File.WriteAllBytes(Path.Combine(Data, "big.bin"), new byte[1000000]);
            Assert.True(_agent.Api.StartBackup());
            // Follow blocks, so it runs on another task while this thread waits for bytes and then
            // cancels.
            var ended = Task.Run(() => Follow(ProgressMode.Backup));
            // Polls every 20 ms, up to 500 times (about 10 seconds), until the upload has sent
            // some bytes. If none arrive, the loop ends and the cancel still runs.
            for (int wait = 0; wait < 500 && _agent.Api.GetTransferStatus().nBytesTransferred == 0; wait++)
            {
                System.Threading.Thread.Sleep(20);
            }

            BackupService.Instance.CancelBackup();
            Assert.True(ended.Wait(TimeSpan.FromSeconds(5)));
            RetrieveService.Instance.PrepareRetrieve();

            // Only the first backup's date remains, so the cancelled upload added nothing to the
            // catalog.
            Assert.Single(_agent.Api.GetBackupDates().dateArray);
            Assert.Equal("Backup was cancelled.", _agent.LastEvent("Backup").Outcome);
            Assert.Equal(0UL, RetrieveService.Instance.SelectionCount);
            Assert.True(RetrieveService.Instance.IsRetrieveFileCacheValid);
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void TheProgressEndsInSuccessOrFailureByTheOutcomeTheAgentLogged(bool accountExpired, bool success)
        {
            Write("a.txt", "a");
            _agent.Api.IncludeBackupFolder(Data);
            // An expired account makes the agent log an outcome that the controller reports as
            // failure, so Follow returns false.
            _agent.Api.SetAccountExpired(accountExpired);

            Assert.True(_agent.Api.StartBackup());

            Assert.Equal(success, Follow(ProgressMode.Backup));
        }
    }
}
