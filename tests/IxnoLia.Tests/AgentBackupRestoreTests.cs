using System;
using System.IO;
using System.Linq;
using IxnoLia.UI.Source;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>A4, A5: backing up, browsing the catalog, selecting and restoring, through the client library and the agent stand-in.</summary>
    public class AgentBackupRestoreTests : IDisposable
    {
        private readonly AgentStandIn _agent = new AgentStandIn();
        private readonly string _folder = Repo.TempFolder();

        public void Dispose() => _agent.Dispose();

        private string Write(string name, string text)
        {
            string path = Path.Combine(_folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private void BackUp()
        {
            Assert.True(_agent.Api.StartBackup());
            _agent.WaitForTransfer();
        }

        [Fact]
        public void ABackedUpFolderIsInTheCatalogWithItsDatesAndAChangedFileGetsANewVersion()
        {
            string a = Write("a.txt", "one");
            Write(Path.Combine("sub", "b.doc"), "bee");
            string skipped = Write("skip.tmp", "x");
            var api = _agent.Api;
            api.IncludeBackupFolder(_folder);
            api.ExcludeBackupFile(skipped);

            BackUp();
            File.WriteAllText(a, "one, changed");
            BackUp();

            CNSBackupDateStatus[] dates = api.GetBackupDates().dateArray;
            Assert.Equal(2, dates.Length);
            Assert.All(dates, date => Assert.Equal(BACKUPSTATUS.CBS_COMPLETE, date.status));
            Assert.True(dates[0].date < dates[1].date);
            Assert.Contains(api.GetRetrieveDirectory(""), root => root.path == Path.GetPathRoot(_folder));
            CNSDirEntry[] entries = api.GetRetrieveDirectory(_folder);
            Assert.Equal(new[] { "sub", "a.txt", "a.txt" }, entries.Select(entry => entry.name));
            Assert.Equal(CNSDirEntry.Folder, entries[0].dirType);
            Assert.Equal(new[] { dates[1].date, dates[0].date }, entries.Skip(1).Select(entry => entry.tDate));
            Assert.Equal(new ulong[] { 12, 3 }, entries.Skip(1).Select(entry => entry.size));
            CNSDirEntry b = Assert.Single(api.GetRetrieveDirectory(Path.Combine(_folder, "sub")));
            Assert.Equal((CNSDirEntry.File, dates[0].date), (b.dirType, b.tDate));
            Assert.Equal("Backup completed successfully.", _agent.LastEvent("Backup").Outcome);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SelectedFilesAndAFolderAreSummedAndRestoredIntoAnAlternateFolder(bool preserveFolders)
        {
            string a = Write("a.txt", "aaa");
            string b = Write(Path.Combine("sub", "b.doc"), "bee");
            string c = Write(Path.Combine("sub", "c.jpg"), "seven77");
            var api = _agent.Api;
            api.IncludeBackupFolder(_folder);
            BackUp();
            uint tDate = api.GetBackupDates().dateArray[0].date;

            api.PrepareRetrieve();
            api.IncludeRestoreFile(a, tDate);
            api.IncludeRestoreFolder(Path.Combine(_folder, "sub"), tDate);
            api.ExcludeRestoreFile(c, tDate);
            CNSSelectionStatus summary = api.GetRestoreFileSelectionSummary();
            string alternate = Repo.TempFolder();
            api.SetAlternateRestorePath(alternate, preserveFolders);
            Assert.True(api.StartRetrieve());
            _agent.WaitForTransfer();

            Assert.Equal((2UL, 6UL), (summary.nFilesSelected, summary.nSizeSelected));
            string Restored(string original) => preserveFolders
                ? Path.Combine(alternate, original.Substring(Path.GetPathRoot(original).Length))
                : Path.Combine(alternate, Path.GetFileName(original));
            Assert.Equal("aaa", File.ReadAllText(Restored(a)));
            Assert.Equal("bee", File.ReadAllText(Restored(b)));
            Assert.False(File.Exists(Restored(c)));
            Assert.Equal(2, Directory.GetFiles(alternate, "*", SearchOption.AllDirectories).Length);
            Assert.Equal("Retrieve completed successfully.", _agent.LastEvent("Retrieve").Outcome);
        }

        [Theory]
        [InlineData(true, "backed up", null)]
        [InlineData(false, "edited since", "backed up")]
        public void RestoringOverAnExistingFileOverwritesItOrRestoresADuplicateBesideIt(bool replaceExisting, string expected, string duplicate)
        {
            string a = Write("a.txt", "backed up");
            var api = _agent.Api;
            api.IncludeBackupFile(a);
            BackUp();
            File.WriteAllText(a, "edited since");

            api.PrepareRetrieve();
            api.IncludeRestoreFile(a, api.GetBackupDates().dateArray[0].date);
            api.SetReplaceExisting(replaceExisting);
            Assert.True(api.StartRetrieve());
            _agent.WaitForTransfer();

            Assert.Equal(expected, File.ReadAllText(a));
            string copy = Path.Combine(_folder, "a (1).txt");
            Assert.Equal(duplicate, File.Exists(copy) ? File.ReadAllText(copy) : null);
        }

        [Fact]
        public void ACancelledBackupEndsAtOnceAndLeavesNoVersionAndNoDate()
        {
            _agent.WriteFile("UserPrefs.xml", "<UserPrefs><BandwidthLimit>100000</BandwidthLimit></UserPrefs>");
            File.WriteAllBytes(Path.Combine(_folder, "big.bin"), new byte[1000000]);
            var api = _agent.Api;
            api.IncludeBackupFolder(_folder);
            Assert.True(api.StartBackup());
            for (int wait = 0; wait < 500 && api.GetTransferStatus().nBytesTransferred == 0; wait++)
            {
                System.Threading.Thread.Sleep(20);
            }

            Assert.Equal(SOAPLOGINTYPE.UPLOAD, api.GetTransferStatus().eTransferType);
            Assert.False(api.StartBackup());
            var watch = System.Diagnostics.Stopwatch.StartNew();
            api.CancelTransfer();
            _agent.WaitForTransfer();

            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3));
            Assert.Equal("Backup was cancelled.", _agent.LastEvent("Backup").Outcome);
            Assert.Empty(api.GetBackupDates().dateArray);
            Assert.Empty(api.GetRetrieveDirectory(""));
            Assert.False(api.StartRetrieve());
        }
    }
}
