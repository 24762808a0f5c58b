using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source;

namespace IxnoLia.UI.Controls.Setting.ViewModel
{
    /// <summary>
    /// When the agent backs up by itself, as it keeps it: on or off, the days of the week and the
    /// time. Initialize reads it, Save writes it back (false when the agent refuses it: a time out
    /// of range, or no day while on).
    /// </summary>
    public class BackupScheduleViewModel : ViewModelBase
    {
        public BackupScheduleViewModel()
        {
            Days = Enumerable.Range(0, 7).Select(day => new ScheduleDay(CultureInfo.CurrentCulture.DateTimeFormat.GetDayName((DayOfWeek)day))).ToList();
            Hours = Enumerable.Range(0, 24).Select(hour => (uint)hour).ToList();
            Minutes = Enumerable.Range(0, 60).Select(minute => (uint)minute).ToList();
        }

        public bool Enabled { get; set; }

        /// <summary>Sunday first, as the agent numbers them.</summary>
        public List<ScheduleDay> Days { get; private set; }

        public uint Hour { get; set; }

        public uint Minute { get; set; }

        public List<uint> Hours { get; private set; }

        public List<uint> Minutes { get; private set; }

        public void Initialize()
        {
            CNSBackupSchedule schedule = SoapAgentServiceApi.GetInstance().GetBackupSchedule() ?? new CNSBackupSchedule();
            Enabled = schedule.bEnabled;
            for (int day = 0; day < Days.Count; day++)
            {
                Days[day].IsSelected = (schedule.daysOfWeek & (1u << day)) != 0;
            }
            Hour = schedule.hour;
            Minute = schedule.minute;
            OnPropertyChanged(null);
        }

        public bool Save()
        {
            uint days = 0;
            for (int day = 0; day < Days.Count; day++)
            {
                days |= Days[day].IsSelected ? 1u << day : 0;
            }
            return SoapAgentServiceApi.GetInstance().SetBackupSchedule(new CNSBackupSchedule { bEnabled = Enabled, daysOfWeek = days, hour = Hour, minute = Minute });
        }
    }

    /// <summary>A day of the week of the schedule.</summary>
    public class ScheduleDay
    {
        public ScheduleDay(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public bool IsSelected { get; set; }
    }
}
