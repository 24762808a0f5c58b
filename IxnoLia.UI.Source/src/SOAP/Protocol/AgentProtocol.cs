// The data types of the agent service protocol, XML-serialized in its SOAP messages. The client's
// files reach them through "using IxnoLia.UI.Source" (some of them have no other using of this
// library), so they live in that namespace; TdateConverter is in IxnoLia.UI.Source.SOAP.Protocol.
// Dates named date, tDate, mDate, startDate and endDate are tdates (see TdateConverter).
namespace IxnoLia.UI.Source
{
    /// <summary>The state of one backup: complete, failed, or failed with some files sent.</summary>
    public enum BACKUPSTATUS
    {
        CBS_COMPLETE,
        CBS_FAILED,
        CBS_FAILED_WITH_FILES
    }

    /// <summary>One backup of the account: its tdate and its state.</summary>
    public class CNSBackupDateStatus
    {
        public uint date;
        public BACKUPSTATUS status;
    }

    /// <summary>The backups of the account, oldest first.</summary>
    public class CNSBackupDates
    {
        public CNSBackupDateStatus[] dateArray;
    }

    /// <summary>How many files a selection holds, and their size in bytes.</summary>
    public class CNSSelectionStatus
    {
        public ulong nFilesSelected;
        public ulong nSizeSelected;
    }

    /// <summary>The kind of transfer the agent is running; NONE when it runs none.</summary>
    public enum SOAPLOGINTYPE
    {
        NONE,
        UPLOAD,
        RECOVER_FILE,
        MIGRATION
    }

    /// <summary>The transfer the agent is running and how far it has come.</summary>
    public class CNSTransferStatus
    {
        public SOAPLOGINTYPE eTransferType;
        public string currentFile;
        public ulong nFilesToTransfer;
        public ulong nFilesTransferred;
        public ulong nBytesToTransfer;
        public ulong nBytesTransferred;
    }

    /// <summary>A list of strings (the search categories).</summary>
    public class CNSStrings
    {
        public string[] strings;
    }

    /// <summary>A file size range: minSize &lt;= size &lt; maxSize.</summary>
    public class CNSFILESIZERANGE
    {
        public ulong minSize;
        public ulong maxSize;
    }

    /// <summary>The column search results are sorted by.</summary>
    public enum SEARCHORDERBY
    {
        NAME,
        FILENAME,
        FILEFOLDER,
        FILETYPE,
        FILESIZE,
        MODIFIEDDATE
    }

    /// <summary>
    /// A search of the backed-up files: a name pattern (* and ?) in a category, filtered by size
    /// ranges and a modified-date range, sorted, one page of limit files from offset. The pattern and
    /// category are encoded with StringEncoder.
    /// </summary>
    public class CNSFileSearchParams
    {
        public string searchPattern;
        public string searchCategory;
        public uint limit;
        public uint offset;
        public bool bCountTotal;
        public SEARCHORDERBY orderByEnum;
        public bool bSortOrderAsc;
        public bool bFilterBySize;
        public CNSFILESIZERANGE[] sizeRange;
        public bool bFilterByDateRange;
        public uint startDate;
        public uint endDate;
    }

    /// <summary>One backed-up version of a file found by a search; path, name and fileType are encoded with StringEncoder.</summary>
    public class CNSFileSearchResult
    {
        public string path;
        public string name;
        public string fileType;
        public ulong size;
        public uint mDate;
        public uint tDate;
        public uint fileId;
    }

    /// <summary>
    /// One page of a search: the versions of the files of the page, newest first for each file,
    /// and the number of files found in all.
    /// </summary>
    public class CNSFileSearchResults
    {
        public CNSFileSearchResult[] results;
        public uint total;
    }

    /// <summary>The user the agent is registered for.</summary>
    public class CNSUserProfile
    {
        public string email;
    }

    /// <summary>A rule of the backup set: a file or folder (with all below it) included or excluded.</summary>
    public class CNSBackupRule
    {
        public string path;
        public bool bFolder;
        public bool bInclude;
    }

    /// <summary>
    /// An entry of a folder of the backed-up catalog: a folder (dirType 2) or one version of a file
    /// (dirType 20, with its size, modified date, backup tdate and file id).
    /// </summary>
    public class CNSDirEntry
    {
        public const uint Folder = 2;
        public const uint File = 20;

        public string path;
        public string name;
        public uint dirType;
        public ulong size;
        public uint mDate;
        public uint tDate;
        public uint fileId;
    }

    /// <summary>
    /// When the agent backs up by itself: on the days of daysOfWeek (bit 0 Sunday ... bit 6
    /// Saturday) at hour:minute, local time.
    /// </summary>
    public class CNSBackupSchedule
    {
        public bool bEnabled;
        public uint daysOfWeek;
        public uint hour;
        public uint minute;
    }

    /// <summary>Which notifications the client shows.</summary>
    public class CNSNotificationSettings
    {
        public bool bUploadInProgressPopup = true;
        public bool bUploadCompletePopup = true;
        public bool bUploadFailedPopup = true;
        public bool bWarnOnNoBackupFor7Days = true;
    }
}
