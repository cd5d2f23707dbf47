// Stands in for the platform's scheduled report run. The renderer is not rebuilt: the stand-in
// reads a small XML layout embedded in this assembly (Layouts/), asks the report for each data
// set and its subreports, and writes every table as CSV into one file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ApplicationSuite.Common.Interfaces;
using ApplicationSuite.Data.Database;
using ApplicationSuite.Data.Entities;
using FW.Scheduler.Service;

namespace ApplicationSuite.Base.Library.Reporting
{
    /// <summary>
    /// A schedule's run goes through Execute, which parses the schedule's filter against the
    /// subclass's condition-to-field map, gets a report builder whose bShowDetails parameter turns
    /// details on when any of its values equals true in any case, and loads the layout resource
    /// named after the schedule from the subclass's assembly. The subclass's GetDataTable fills
    /// each top-level dataSet element, and AddTable then recurses row by row through nested
    /// subreport elements, calling the subreport processor with parameters taken from a column of
    /// the row or split from a comma-separated constant; a null processor stops the recursion. Only
    /// rows of top-level tables decide whether WriteCsv runs, so rows found only in subreports give
    /// no file. The mail body is the schedule's Body, when set, followed by the filter description,
    /// and CompleteEmailSend gives the returned result.
    /// </summary>
    public abstract class ScheduledReportTaskBase : ITaskPlugin
    {
        private readonly IReportBuilderFactory _reportBuilderFactory;
        private readonly IIasDatabaseFactory _databaseFactory;

        /// <summary>
        /// The unit of work belongs to the platform's sessions; the stand-in opens none.
        /// </summary>
        protected ScheduledReportTaskBase(IUnitOfWorkProvider unitOfWork, ILoggerFactory loggerFactory, IReportBuilderFactory reportBuilderFactory, IIasDatabaseFactory databaseFactory)
        {
            LoggerFactory = loggerFactory;
            _reportBuilderFactory = reportBuilderFactory;
            _databaseFactory = databaseFactory;
        }

        protected ILoggerFactory LoggerFactory { get; private set; }

        protected IasDatabase IasDatabase
        {
            get { return _databaseFactory.Create(); }
        }

        protected abstract string GetName();

        protected abstract Assembly GetAssemblyToInclude();

        protected abstract ISvMessageSourceBase GetMessageSource(CultureInfo cultureInfo);

        protected abstract Dictionary<string, string> GetConditionToFieldMap();

        public abstract string GetFilterDescription(ReportFilterBuilder reportFilterBuilder, ISvMessageSourceBase messageSource);

        protected abstract DirectoryInfo GetOutputPath();

        protected abstract bool CompleteEmailSend(string recipients, string mailSubject, string mailBody, FileInfo file, ISvMessageSourceBase messageSource);

        protected abstract DataTable GetDataTable(string dataSourceName, ReportDescriptor reportDescriptor, IReportBuilder reportBuilder);

        protected virtual Func<string, SubreportInfo, ReportFilterBuilder, bool, DataTable> GetSubReportDataProcessor()
        {
            return null;
        }

        public virtual bool CanExecute(IasSchedule offlineSchedule)
        {
            return offlineSchedule.TaskName == GetName();
        }

        /// <summary>
        /// Runs the report of the schedule, leaves its file in GetOutputPath() (none when the main
        /// data sets have no rows) and answers whether the mail went out.
        /// </summary>
        public bool Execute(IasSchedule offlineSchedule)
        {
            var filters = new ReportFilterBuilder(offlineSchedule.Filter, GetConditionToFieldMap());
            var reportBuilder = _reportBuilderFactory.Create(offlineSchedule);
            var reportDescriptor = new ReportDescriptor(offlineSchedule.UserName, filters, offlineSchedule.Parameters);
            bool showDetails = reportBuilder.GetParameterValues("bShowDetails").Contains("true", StringComparer.OrdinalIgnoreCase);

            var layout = XDocument.Load(GetAssemblyToInclude().GetManifestResourceStream(offlineSchedule.Layout + ".xml")
                ?? throw new ArgumentException("Unknown report layout: " + offlineSchedule.Layout));
            var tables = new List<DataTable>();
            bool hasRows = false;
            foreach (var dataSet in layout.Root.Elements("dataSet"))
            {
                var table = GetDataTable((string)dataSet.Attribute("name"), reportDescriptor, reportBuilder);
                hasRows |= table.Rows.Count > 0;
                AddTable(tables, dataSet, table, filters, showDetails, GetSubReportDataProcessor());
            }

            FileInfo file = hasRows ? WriteCsv(offlineSchedule.Layout, tables) : null;
            offlineSchedule.ReportFile = file == null ? null : file.FullName;

            var messageSource = GetMessageSource(CultureInfo.CurrentCulture);
            string description = GetFilterDescription(filters, messageSource);
            string body = offlineSchedule.Body.IsNullOrEmpty() ? description : offlineSchedule.Body + Environment.NewLine + description;
            return CompleteEmailSend(offlineSchedule.Recipients, offlineSchedule.Subject, body, file, messageSource);
        }

        /// <summary>
        /// Adds the table, then for each of its rows the tables of its subreport, whose parameters
        /// come from the row's columns or from constants of the layout.
        /// </summary>
        private static void AddTable(List<DataTable> tables, XElement dataSet, DataTable table, ReportFilterBuilder filters, bool showDetails,
            Func<string, SubreportInfo, ReportFilterBuilder, bool, DataTable> subReportDataProcessor)
        {
            table.TableName = (string)dataSet.Attribute("name");
            tables.Add(table);
            var subreport = dataSet.Element("subreport");
            if (subreport == null || subReportDataProcessor == null) return;

            foreach (DataRow row in table.Rows)
            {
                var subreportInfo = new SubreportInfo();
                foreach (var parameter in subreport.Elements("parameter"))
                {
                    var column = (string)parameter.Attribute("column");
                    subreportInfo.Parameters.Add((string)parameter.Attribute("name"),
                        column != null ? new List<string> { Convert.ToString(row[column], CultureInfo.InvariantCulture) } : ((string)parameter.Attribute("value")).Split(',').ToList());
                }
                foreach (var subDataSet in subreport.Elements("dataSet"))
                {
                    AddTable(tables, subDataSet, subReportDataProcessor((string)subDataSet.Attribute("name"), subreportInfo, filters, showDetails),
                        filters, showDetails, subReportDataProcessor);
                }
            }
        }

        /// <summary>
        /// Each table is written as its name, a header line, its rows and a blank line.
        /// </summary>
        private FileInfo WriteCsv(string layoutName, IEnumerable<DataTable> tables)
        {
            var file = new FileInfo(Path.Combine(GetOutputPath().FullName, layoutName + "_" + Guid.NewGuid().ToString("N") + ".csv"));
            using (var writer = new StreamWriter(file.FullName))
            {
                foreach (var table in tables)
                {
                    writer.WriteLine(table.TableName);
                    writer.WriteLine(string.Join(",", table.Columns.Cast<DataColumn>().Select(c => CsvField(c.ColumnName))));
                    foreach (DataRow row in table.Rows)
                        writer.WriteLine(string.Join(",", row.ItemArray.Select(v => CsvField(Convert.ToString(v, CultureInfo.InvariantCulture)))));
                    writer.WriteLine();
                }
            }
            return file;
        }

        private static string CsvField(string value)
        {
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }

    public class ReportDescriptor
    {
        public ReportDescriptor(string username, ReportFilterBuilder filters, IDictionary<string, string> parameters)
        {
            Username = username;
            Filters = filters;
            Parameters = parameters;
        }

        public string Username { get; private set; }

        public ReportFilterBuilder Filters { get; private set; }

        public IDictionary<string, string> Parameters { get; private set; }
    }

    public interface IReportBuilder
    {
        IEnumerable<string> GetParameterValues(string name);
    }

    public interface IReportBuilderFactory
    {
        IReportBuilder Create(IasSchedule schedule);
    }

    /// <summary>
    /// T names the report that the builders are made for; the stand-in's builders only hand out
    /// the schedule's report parameters.
    /// </summary>
    public class ReportBuilderFactory<T> : IReportBuilderFactory
    {
        public IReportBuilder Create(IasSchedule schedule)
        {
            return new ReportBuilder(schedule.Parameters);
        }

        private class ReportBuilder : IReportBuilder
        {
            private readonly IDictionary<string, string> _parameters;

            public ReportBuilder(IDictionary<string, string> parameters)
            {
                _parameters = parameters;
            }

            public IEnumerable<string> GetParameterValues(string name)
            {
                string value;
                return _parameters.TryGetValue(name, out value) ? new[] { value } : new string[0];
            }
        }
    }

    public class SubreportInfo
    {
        public SubreportInfo()
        {
            Parameters = new SubreportParameters();
        }

        public SubreportParameters Parameters { get; private set; }
    }

    /// <summary>
    /// A parameter that the subreport does not have reads as an empty list.
    /// </summary>
    public class SubreportParameters : Dictionary<string, IList<string>>
    {
        public new IList<string> this[string name]
        {
            get
            {
                IList<string> values;
                return TryGetValue(name, out values) ? values : new List<string>();
            }
        }
    }
}
