using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace IxnoLia.UI.Source.UserLogs.Adv
{
    /// <summary>
    /// The summary of an event: line items keyed by the id of their message.
    /// </summary>
    public class LogEventSummaryTag
    {
        [XmlElement("LineItem")]
        public List<SummaryLineItem> Items { get; set; } = new List<SummaryLineItem>();

        [XmlIgnore]
        public Dictionary<string, SummaryLineItem> LineItems
        {
            get { return Items.ToDictionary(item => item.Id); }
        }
    }

    /// <summary>
    /// One summary line: the id of its message, the line as the agent wrote it, and the values it holds.
    /// </summary>
    public class SummaryLineItem
    {
        [XmlAttribute]
        public string Id { get; set; }

        public string Text { get; set; }

        [XmlElement("Arg")]
        public List<string> Args { get; set; } = new List<string>();
    }

    public class LogEventErrorsTag
    {
        [XmlElement("Error")]
        public List<LogEventErrorTag> Errors { get; set; } = new List<LogEventErrorTag>();
    }

    public class LogEventErrorTag
    {
        public DateTime ErrorDate { get; set; }

        public string Description { get; set; }
    }

    public class LogEventWarningsTag
    {
        [XmlElement("Warning")]
        public List<LogEventWarningTag> Warnings { get; set; } = new List<LogEventWarningTag>();
    }

    public class LogEventWarningTag
    {
        public DateTime WarningDate { get; set; }

        public string Description { get; set; }
    }

    public class LogEventAdditionalDetailsTag
    {
        [XmlElement("File")]
        public List<FileDetails> Files { get; set; } = new List<FileDetails>();
    }

    /// <summary>A file an event handled: its folder, name, size in bytes and the time it was handled.</summary>
    public class FileDetails
    {
        public string Path { get; set; }

        public string Name { get; set; }

        public long Size { get; set; }

        public DateTime Time { get; set; }
    }
}
