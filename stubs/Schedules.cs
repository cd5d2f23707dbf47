// Stands in for the platform's scheduler: its schedules and the task plug-in interface that it
// runs them through.
using System.Collections.Generic;
using ApplicationSuite.Data.Entities;

namespace ApplicationSuite.Data.Entities
{
    public class IasSchedule
    {
        public IasSchedule()
        {
            Parameters = new Dictionary<string, string>();
        }

        public string TaskName { get; set; }

        /// <summary>Name of the layout embedded in the report's assembly.</summary>
        public string Layout { get; set; }

        /// <summary>The user the report runs for; null runs it unrestricted.</summary>
        public string UserName { get; set; }

        public string Filter { get; set; }

        /// <summary>Report parameters such as sQuery, sTimeTrendDatePart or bShowDetails.</summary>
        public Dictionary<string, string> Parameters { get; private set; }

        public string Recipients { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        /// <summary>The report file of the last run; null when it had no rows.</summary>
        public string ReportFile { get; set; }
    }

    public class IvrScheduledReport : IasSchedule
    {
    }
}

namespace FW.Scheduler.Service
{
    public interface ITaskPlugin
    {
        bool CanExecute(IasSchedule offlineSchedule);

        bool Execute(IasSchedule offlineSchedule);
    }
}
