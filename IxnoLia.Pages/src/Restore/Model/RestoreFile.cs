/*
 * A bindable node for the restore file tree: one file with display-ready size and modified date,
 * its server identity as FileId and TDate, and an optional list of version nodes of the same type.
 * Plain auto-properties raise no notification. IsChecked is a WPF dependency property, while
 * IsExpanded, IsLast, VersionNumber and FileVersions raise PropertyChanged only when their value
 * actually changes. Versions are attached either by assigning FileVersions or by calling
 * AddVersion. Because the type derives from DependencyObject, IsChecked must be accessed on the
 * thread that created the instance.
 */
namespace IxnoLia.Pages.Restore.Model
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using IxnoLia.UI.Source.Utils;
    using IxnoLia.UI.Source.SOAP.Protocol;
    using IxnoLia.UI.Source;

    #endregion

    /// <summary>
    /// Restore file model.
    /// </summary>
    public class RestoreFile : DependencyObject, INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// File name, with a "/" prefix.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// File path, e.g. C:\Program Files\Connected Backup\Backup
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// .txt
        /// </summary>
        public string FileType { get; set; }

        /// <summary>
        /// Full path of the file, e.g. C:\Program Files\Connected Backup\Backup\Report.sbs
        /// </summary>
        public string WholePath
        {
            get
            {
                // The value is recomputed on every read from FilePath, FileName and TDate through
                // FileUtil.Combine, and no change notification is raised for it.
                return FileUtil.Combine(FilePath, FileName, TDate);
            }
        }

        /// <summary>
        /// Checked.
        /// </summary>
        public bool Checked { get; set; }

        /// <summary>
        /// C:\Program Files\Connected Backup\Backup
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// The user friendly formatted size of the file,
        /// e.g. 111.62MB.
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// The user friendly formatted modified date of the file,
        /// e.g. 01/26/2010 5:24 PM.
        /// </summary>
        public string ModifiedDate { get; set; }

        /// <summary>
        /// The tdate of the when the file was backed up to the restore server.
        /// </summary>
        public uint TDate { get; set; }

        /// <summary>
        /// Total number of files in the file's group.
        /// </summary>
        public uint GroupTotal { get; set; }

        /// <summary>
        /// The file's ID on the restore server.
        /// </summary>
        public uint FileId { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RestoreFile()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RestoreFile"/> class.
        /// </summary>
        /// <param name="path">
        /// The file's path, e.g.
        /// C:\Program Files\Connected Backup\Backup
        /// </param>
        /// <param name="fileName">
        /// The file's name, e.g.
        /// Report.sbs
        /// </param>
        /// <param name="fileType">
        /// The file type, e.g. .txt
        /// </param>
        /// <param name="groupName">
        /// The name of the file's group, e.g.
        /// C:\Program Files\Connected Backup\Backup
        /// </param>
        /// <param name="size">
        /// The size of the file, in bytes.
        /// </param>
        /// <param name="mdate">
        /// The file's modified date, in tdate format.
        /// Note: this is different from the file's tdate stored on the restore server.
        /// </param>
        /// <param name="tdate">
        /// The file's tdate stored on the restore server.
        /// </param>
        /// <param name="total">
        /// The total number of files in the group.
        /// </param>
        /// <param name="fileId">
        /// The file's file id, which is the file's index on the restore server.
        /// </param>
        public RestoreFile(
            string path,
            string fileName,
            string fileType,
            string groupName,
            UInt64 size,
            UInt32 mdate,
            UInt32 tdate,
            UInt32 total,
            UInt32 fileId)
        {
            // Size and mdate are turned into display strings here, and the raw byte count and
            // modified time are not kept.
            this.FilePath = path;
            this.FileName = fileName;
            this.GroupName = groupName;
            // The byte count is cast to double for FileSizeFormatter, so counts above 2^53 lose
            // precision before formatting.
            this.Size = FileSizeFormatter.Format((double)size);
            // mdate is first converted from tdate form by TdateConverter.FromTdate and then
            // shifted to local time before friendly formatting. It is separate from the tdate
            // stored below.
            this.ModifiedDate = DateTimeFormatter.FormatFriendlyDateTime(TdateConverter.FromTdate(mdate).ToLocalTime());
            // The server tdate is kept raw, and WholePath reads it.
            this.TDate = tdate;
            this.GroupTotal = total;
            this.FileType = fileType;
            this.FileId = fileId;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="RestoreFile"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents the current <see cref="RestoreFile"/>.
        /// </returns>
        public override string ToString()
        {
            // The output holds seven space-separated fields: formatted size and date, raw TDate
            // and GroupTotal. FileType and FileId are left out.
            return String.Format("{0} {1} {2} {3} {4} {5} {6}",
                this.FilePath, this.FileName, this.GroupName, this.Size, this.ModifiedDate, this.TDate,
                this.GroupTotal);
        }

        #endregion

        #region IsChecked

        /// <summary>
        /// Register the IsChecked dependency property.
        /// </summary>
        public static readonly DependencyProperty PropertyIsChecked = DependencyProperty.Register("IsChecked",
            typeof(bool), typeof(RestoreFile));

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="RestoreFile"/> is checked.
        /// </summary>
        /// <value><c>true</c> if checked; otherwise, <c>false</c>.</value>
        public bool IsChecked
        {
            // The value lives in the dependency property system, registered without metadata, so
            // it reads false until set. It is independent of the plain Checked property, and
            // setting one never changes the other.
            get { return (bool)GetValue(PropertyIsChecked); }
            // Changes to this property are reported through the dependency property system, not
            // through PropertyChanged.
            set { SetValue(PropertyIsChecked, value); }
        }
        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Occurs when a property value of the current <see cref="RestoreFile"/> is changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Preform the notification that the property of this object has been changed.
        /// </summary>
        /// <param name="name">
        /// The name of the property that has been updated.
        /// </param>
        private void OnPropertyChanged(string name)
        {
            // The event is raised only when at least one handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        #region IsExpanded

        /// <summary>
        /// Flag to determine if the restore file's children should be displayed.
        /// </summary>
        private bool _isExpanded;

        /// <summary>
        /// The flag that sets/shows if the restore file's children should be displayed
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                // Assigning the current value again raises no notification.
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    this.OnPropertyChanged("IsExpanded");
                }
            }
        }
        #endregion

        #region IsLast

        /// <summary>
        /// Flag to determine if we should show the restore version as being the latest version or not.
        /// </summary>
        private bool _isLast;

        /// <summary>
        /// Get/Sets the flag to show the restore file version as latest.
        /// </summary>
        public bool IsLast
        {
            get { return _isLast; }
            set
            {
                // Same guard as IsExpanded: only a real change updates the field and notifies.
                if (_isLast != value)
                {
                    _isLast = value;
                    this.OnPropertyChanged("IsLast");
                }
            }
        }
        #endregion

        #region VersionNumber

        /// <summary>
        /// Determines the position of this restore version within its restore file's versions list.
        /// </summary>
        private int _versionNumber;

        /// <summary>
        /// Sets/Gets the restore file version number.
        /// </summary>
        public int VersionNumber
        {
            get { return _versionNumber; }
            set
            {
                // Same guard: assigning an unchanged version number raises nothing.
                if (_versionNumber != value)
                {
                    _versionNumber = value;
                    this.OnPropertyChanged("VersionNumber");
                }
            }
        }
        #endregion

        #region HasChildren

        /// <summary>
        /// Flag that determines if this restore file contains restore versions.
        /// </summary>
        public bool HasChildren
        {
            get
            {
                // A null list and an empty list both count as no children, so a node needs at
                // least one version to report true.
                if (FileVersions != null && FileVersions.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }
        #endregion

        #region FileVersions

        /// <summary>
        /// List of restore file versions.
        /// </summary>
        private List<RestoreFile> _fileVersions;

        /// <summary>
        /// Sets/Gets the restore file's versions.
        /// </summary>
        public List<RestoreFile> FileVersions
        {
            get { return _fileVersions; }
            set
            {
                // The comparison is by reference, so assigning the same list instance again raises
                // nothing even if its contents have changed.
                if (!object.ReferenceEquals(_fileVersions, value))
                {
                    _fileVersions = value;
                    this.OnPropertyChanged("FileVersions");
                }
            }
        }

        /// <summary>
        /// Method to add a restore file version to this restore file.
        /// </summary>
        /// <param name="version"></param>
        public void AddVersion(RestoreFile version)
        {
            // The list is created on the first call, so a node built without versions needs no
            // setup first.
            if (_fileVersions == null)
            {
                _fileVersions = new List<RestoreFile>();
            }

            // The backing field is written directly, so neither creating the list nor appending to
            // it raises a FileVersions notification.
            _fileVersions.Add(version);
        }

        #endregion
    }
}
