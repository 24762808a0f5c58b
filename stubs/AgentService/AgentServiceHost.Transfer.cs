// STAND-IN for AgentService.exe: the state files of its data folder, its transfers (one at a time,
// on a thread of their own, paced to UserPrefs.xml's BandwidthLimit in bytes per second when it
// holds one), their status and their cancelling, and the events it logs with their details.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.UserLogs;
using IxnoLia.UI.Source.UserLogs.Adv;
using IxnoLia.UI.Source.Utils;

namespace AgentServiceStandIn
{
    public partial class AgentServiceHost
    {
        private CNSTransferStatus _status = new CNSTransferStatus();
        private volatile bool _cancel;

        public bool isAnyProtocolActivityInProgress()
        {
            lock (_lock)
            {
                return _status.eTransferType != SOAPLOGINTYPE.NONE;
            }
        }

        public CNSTransferStatus GetTransferStatus()
        {
            lock (_lock)
            {
                return new CNSTransferStatus
                {
                    eTransferType = _status.eTransferType,
                    currentFile = _status.currentFile,
                    nFilesToTransfer = _status.nFilesToTransfer,
                    nFilesTransferred = _status.nFilesTransferred,
                    nBytesToTransfer = _status.nBytesToTransfer,
                    nBytesTransferred = _status.nBytesTransferred
                };
            }
        }

        public void CancelTransfer()
        {
            _cancel = true;
        }

        /// <summary>
        /// The details of an event of the log: its file in UserLogsAdv, or none.
        /// </summary>
        public string GetLogEventDetails(ulong eventId)
        {
            lock (_lock)
            {
                string path = Path.Combine(_dataFolder, "UserLogsAdv", eventId + ".xml");
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
                using (var writer = new StringWriter())
                {
                    UserLogsFactory.AdvLogsSerializer.Serialize(writer, new LogEventDetails());
                    return writer.ToString();
                }
            }
        }

        /// <summary>
        /// Runs a transfer on a thread of its own; false when one is running.
        /// </summary>
        private bool StartTransfer(SOAPLOGINTYPE type, Action transfer)
        {
            lock (_lock)
            {
                if (_status.eTransferType != SOAPLOGINTYPE.NONE)
                {
                    return false;
                }
                _status = new CNSTransferStatus { eTransferType = type };
                _cancel = false;
            }
            Task.Run(() =>
            {
                try
                {
                    transfer();
                }
                catch (Exception e)
                {
                    Console.WriteLine(type + " failed: " + e);
                }
                finally
                {
                    lock (_lock)
                    {
                        _status = new CNSTransferStatus();
                    }
                }
            });
            return true;
        }

        private void CountToTransfer(ulong files, ulong bytes)
        {
            lock (_lock)
            {
                _status.nFilesToTransfer = files;
                _status.nBytesToTransfer = bytes;
            }
        }

        /// <summary>
        /// Copies a file, shown as the transfer's current file, at most BandwidthLimit bytes a
        /// second; throws OperationCanceledException, and leaves no copy, once the transfer is cancelled.
        /// </summary>
        private void Transfer(string from, string to, string shown)
        {
            if (_cancel)
            {
                throw new OperationCanceledException();
            }
            string limitText = null;
            string prefs = Path.Combine(_dataFolder, XmlSettingsUtil.UserPrefsFileName);
            if (File.Exists(prefs))
            {
                limitText = XDocument.Load(prefs).Descendants("BandwidthLimit").FirstOrDefault()?.Value;
            }
            long.TryParse(limitText, out long limit);
            lock (_lock)
            {
                _status.currentFile = shown;
            }
            var buffer = new byte[65536];
            var clock = Stopwatch.StartNew();
            long sent = 0;
            try
            {
                using (var source = File.OpenRead(from))
                using (var target = File.Create(to))
                {
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (_cancel)
                        {
                            throw new OperationCanceledException();
                        }
                        target.Write(buffer, 0, read);
                        sent += read;
                        lock (_lock)
                        {
                            _status.nBytesTransferred += (ulong)read;
                        }
                        TimeSpan due = limit > 0 ? TimeSpan.FromSeconds((double)sent / limit) - clock.Elapsed : TimeSpan.Zero;
                        if (due > TimeSpan.Zero)
                        {
                            Thread.Sleep(due);
                        }
                    }
                }
            }
            catch
            {
                File.Delete(to);
                throw;
            }
            lock (_lock)
            {
                _status.nFilesTransferred++;
            }
        }

        /// <summary>
        /// Logs an event with its details (kept in UserLogsAdv under the event's number).
        /// </summary>
        private void LogTransfer(string eventName, DateTime start, string outcome, LogEvent.OutcomeImageType image, LogEventDetails details)
        {
            lock (_lock)
            {
                ulong number = AppendEvent(new LogEvent { EventName = eventName, StartTime = start, EndTime = DateTime.Now, Outcome = outcome, ImageType = image });
                Directory.CreateDirectory(Path.Combine(_dataFolder, "UserLogsAdv"));
                using (var writer = new StreamWriter(Path.Combine(_dataFolder, "UserLogsAdv", number + ".xml")))
                {
                    UserLogsFactory.AdvLogsSerializer.Serialize(writer, details);
                }
            }
        }

        /// <summary>Logs the transfer as failed when the account has expired; false when it has not.</summary>
        private bool RefusedAsExpired(string eventName, DateTime start, LogEventDetails details)
        {
            if (!IsAccountExpired())
            {
                return false;
            }
            details.Errors.Errors.Add(new LogEventErrorTag { ErrorDate = start, Description = "The account has expired." });
            LogTransfer(eventName, start, eventName + " failed: the account has expired.", LogEvent.OutcomeImageType.Fail, details);
            return true;
        }

        private static LogEventDetails NewDetails()
        {
            return new LogEventDetails
            {
                Errors = new LogEventErrorsTag(),
                Warnings = new LogEventWarningsTag(),
                AdditionalDetails = new LogEventAdditionalDetailsTag()
            };
        }

        private static SummaryLineItem Line(string id, string text, params object[] args)
        {
            return new SummaryLineItem
            {
                Id = id,
                Text = string.Format(CultureInfo.InvariantCulture, text, args),
                Args = args.Select(arg => Convert.ToString(arg, CultureInfo.InvariantCulture)).ToList()
            };
        }

        private static FileDetails Handled(string path, long size)
        {
            return new FileDetails { Path = Path.GetDirectoryName(path), Name = Path.GetFileName(path), Size = size, Time = DateTime.Now };
        }

        private static string WithSeparator(string folder)
        {
            return folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? folder : folder + Path.DirectorySeparatorChar;
        }

        /// <summary>A state file of the data folder; a new T when there is none.</summary>
        private T Load<T>(string name) where T : new()
        {
            string path = Path.Combine(_dataFolder, name);
            if (!File.Exists(path))
            {
                return new T();
            }
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        private void Save<T>(string name, T value)
        {
            using (var stream = File.Create(Path.Combine(_dataFolder, name)))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
        }

        private void Update<T>(string name, Action<T> change) where T : new()
        {
            lock (_lock)
            {
                T value = Load<T>(name);
                change(value);
                Save(name, value);
            }
        }
    }
}
