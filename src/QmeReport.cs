/*
 * Runs the scheduled QME report: GetDataTable turns a report descriptor's filters into SQL through
 * CalculateSql and runs it against the IAS database. Filters are read from ReportFilterBuilder as
 * SQL fragments, under the same keys that BuildFilterPart writes. A report can supply its own
 * query in the "sQuery" parameter, whose #...# placeholders are filled in. Otherwise it gets a
 * default query on qmecdr. If no queue filter is set and the report belongs to a user, the queues
 * that user may see limit the rows. The overrides give the base scheduled task its name, message
 * source, field map, output folder, data and mail sending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

using ApplicationSuite.Base.Library;
using ApplicationSuite.Base.Library.Reporting;
using ApplicationSuite.Common.Interfaces;
using ApplicationSuite.Core.Mail;
using ApplicationSuite.Data;
using ApplicationSuite.Data.Database;
using ApplicationSuite.Data.Entities;

using FW.Scheduler.Service;

using QME.API;
using QME.Core.Engine.Queues.Scheduling;

namespace QME.Data.Plugins
{
    /// <summary>
    /// Built once by SvWindsorInstaller and registered as an instance, so every run shares this
    /// object; its only field is the readonly logger, and per-run data travels only through method
    /// arguments.
    /// </summary>
    public class QmeReport : ScheduledReportTaskBase
    {
        private readonly ILogger _logger;

        #region Variables

        /// <summary>
        /// Keys under which ReportFilterBuilder holds each filter; they match the § section names
        /// written by BuildFilterPart and the keys of CONDITION_TO_FIELD_MAP.
        /// </summary>
        private const string FILTER_TYPE_FILTERBYAPPS = "FILTERBYAPPS";
        private const string FILTER_TYPE_QUEUES = "QUEUES";
        private const string FILTER_TYPE_AGENTS = "AGENTS";
        private const string FILTER_TYPE_EXTENSIONS = "EXTENSIONS";
        private const string FILTER_TYPE_CLASSIFICATIONS = "CLASSIFICATIONS";
        private const string FILTER_TYPE_TERMINATIONS = "TERMINATIONS";

        #endregion Variables

        #region Constructors

        internal QmeReport(IUnitOfWorkProvider unitOfWork, ILoggerFactory loggerFactory, IReportBuilderFactory reportBuilderFactory, IIasDatabaseFactory databaseFactory)
            : base(unitOfWork, loggerFactory, reportBuilderFactory, databaseFactory)
        {
            // Uses the base class's LoggerFactory member, which is available once the base
            // constructor has run.
            _logger = LoggerFactory.GetLogger();
        }

        #endregion Constructors

        #region ScheduledTaskBase methods

        protected override string GetName()
        {
            return "QMEReport";
        }

        protected override Assembly GetAssemblyToInclude()
        {
            // Assembly.Load resolves the assembly by name and throws if Ias.Web cannot be found.
            return Assembly.Load("Ias.Web");
        }

        protected override ISvMessageSourceBase GetMessageSource(CultureInfo cultureInfo)
        {
            // Wraps the culture's messages so each key is looked up as QmeReport_string_ plus the
            // key, with spaces turned into underscores.
            return new QmeReportMessageSource(cultureInfo);
        }

        protected override Dictionary<string, string> GetConditionToFieldMap()
        {
            return CONDITION_TO_FIELD_MAP;
        }

        public override string GetFilterDescription(ReportFilterBuilder reportFilterBuilder, ISvMessageSourceBase messageSource)
        {
            // Starts empty so that, when there is no period, the first part found begins with its
            // own comma, which is stripped at the end.
            string ret = string.Empty;

            DateTime dStart, dEnd;

            if (reportFilterBuilder.GetPeriodValues(out dStart, out dEnd)) ret = string.Format(messageSource.GetById("ReportFilterPane_FilterDescription_DatePart"), dStart.ToString("dd/MM/yyyy"), dEnd.ToString("dd/MM/yyyy"));

            string strValues = reportFilterBuilder.GetCondition(FILTER_TYPE_QUEUES, true, true);

            // Each condition is fetched for display, and removing N' and ' strips SQL string
            // quoting, so text like IN (N'Sales') reads IN (Sales).
            if (strValues.IsNotNullOrEmpty()) ret += ", " + messageSource.GetById("ReportFilterPane_FilterDescription_QueuePart") + " " + strValues.Replace("N'", "").Replace("'", "");

            strValues = reportFilterBuilder.GetCondition(FILTER_TYPE_AGENTS, true, true);

            if (strValues.IsNotNullOrEmpty()) ret += ", " + messageSource.GetById("ReportFilterPane_FilterDescription_AgentsPart") + " " + strValues.Replace("N'", "").Replace("'", "");

            strValues = reportFilterBuilder.GetCondition(FILTER_TYPE_EXTENSIONS, true, true);

            if (strValues.IsNotNullOrEmpty()) ret += ", " + messageSource.GetById("ReportFilterPane_FilterDescription_ExtensionsPart") + " " + strValues.Replace("N'", "").Replace("'", "");

            strValues = reportFilterBuilder.GetCondition(FILTER_TYPE_CLASSIFICATIONS, true, true);

            if (strValues.IsNotNullOrEmpty()) ret += ", " + messageSource.GetById("ReportFilterPane_FilterDescription_ClassificationPart") + " " + strValues.Replace("N'", "").Replace("'", "");

            strValues = reportFilterBuilder.GetCondition(FILTER_TYPE_TERMINATIONS, true, true);

            if (strValues.IsNotNullOrEmpty()) ret += ", " + messageSource.GetById("ReportFilterPane_FilterDescription_TerminationPart") + " " + strValues.Replace("N'", "").Replace("'", "");

            // TrimStart(',') removes only the comma, so the space after it stays at the front.
            ret = ret.TrimStart().TrimStart(new char[] { ',' });

            return ret;
        }

        private string CalculateSql(ReportDescriptor reportDescriptor, IReportBuilder reportBuilder)
        {
            // Stays null for reports without a user; it is then never used, because the queue
            // fallback below also checks Username.
            IQmeUserDependentApi userApi = null;

            if (reportDescriptor.Username != null) userApi = QmeApiFactory.GetUserApi(reportDescriptor.Username, false);

            var filters = reportDescriptor.Filters;

            // Period condition text; it follows CallStartTime in the default query and replaces
            // #DATE_PART# in a custom one.
            string strDatePart = filters.GetPeriodCondition(false);
            DateTime dStart, dEnd;
            const string TIMESTAMP_START = "00:00:00";
            const string TIMESTAMP_END = "23:59:59";

            filters.GetPeriodValues(out dStart, out dEnd);

            // Whole-day bounds as text: the start date at 00:00:00 through the end date at
            // 23:59:59, both in yyyy-MM-dd form.
            string strStart = dStart.ToString("yyyy-MM-dd") + " " + TIMESTAMP_START;
            string strEnd = dEnd.ToString("yyyy-MM-dd") + " " + TIMESTAMP_END;

            string strQueuePart = filters.GetCondition(FILTER_TYPE_QUEUES, false, false);

            // With no explicit queue filter, a user's report is limited to the queues that user
            // may see; a report without a user keeps an empty queue part, so no queue condition is
            // added.
            if (strQueuePart.IsNullOrEmpty())
            {
                strQueuePart = reportDescriptor.Username == null ? "" : GetVisibleQueueForUser(userApi);
            }

            var agents = filters.GetCondition(FILTER_TYPE_AGENTS, false, false);

            var extensions = filters.GetCondition(FILTER_TYPE_EXTENSIONS, false, false);

            var classifications = filters.GetCondition(FILTER_TYPE_CLASSIFICATIONS, false, false);

            var terminations = filters.GetCondition(FILTER_TYPE_TERMINATIONS, false, false);

            // Read with its first flag true, unlike the other conditions, and used only to fill
            // #FILTERBYAPPS# in a custom query.
            var strFilterByApps = filters.GetCondition(FILTER_TYPE_FILTERBYAPPS, true, false);

            // A query template stored in the report's sQuery parameter takes precedence over the
            // default query.
            string SQL = reportBuilder.GetParameterValues("sQuery").FirstOrDefault();

            if (SQL.IsNullOrEmpty())
            {
                // Each non-empty condition carries its own operator and values, such as IN ('A'),
                // so it is appended straight after its column name.
                string strCondition = "CallStartTime " + strDatePart;

                // agents
                if (agents.IsNotNullOrEmpty()) strCondition += " AND RouteToTargetUserName " + agents;

                // extentions
                if (extensions.IsNotNullOrEmpty()) strCondition += " AND RouteToTargetNumber " + extensions;

                // queues
                if (strQueuePart.IsNotNullOrEmpty()) strCondition += " AND QueueName " + strQueuePart;

                // classifications
                if (classifications.IsNotNullOrEmpty()) strCondition += " AND Classification " + classifications;

                if (terminations.IsNotNullOrEmpty()) strCondition += " AND TerminationReason " + terminations;

                // The default query returns only rows with QueueType PFIFO.
                return string.Format("Select * from qmecdr where {0} AND QueueType = 'PFIFO'", strCondition);
            }
            else
            {
                var returnedSQL = SQL;

                // Empty conditions become a not-equal comparison, so the template's column and
                // placeholder still form a complete predicate.
                if (strQueuePart.IsNullOrEmpty()) strQueuePart = "!='---DUMMY--'";
                if (agents.IsNullOrEmpty()) agents = "!='---DUMMY--'";
                if (extensions.IsNullOrEmpty()) extensions = "!='---DUMMY--'";
                if (classifications.IsNullOrEmpty()) classifications = "!='---DUMMY--'";
                if (terminations.IsNullOrEmpty()) terminations = "!='---DUMMY--'";
                
                // Placeholders are plain text replacements: every occurrence is replaced, and a
                // placeholder that is absent from the template has no effect.
                returnedSQL = returnedSQL.Replace("#DATE_PART#", strDatePart);
                returnedSQL = returnedSQL.Replace("#DATE_START#", strStart);
                returnedSQL = returnedSQL.Replace("#DATE_END#", strEnd);
                returnedSQL = returnedSQL.Replace("#QUEUE_PART#", strQueuePart);
                returnedSQL = returnedSQL.Replace("#AGENT_PART#", agents);
                returnedSQL = returnedSQL.Replace("#EXTENSION_PART#", extensions);
                returnedSQL = returnedSQL.Replace("#CLASSIFICATION_PART#", classifications);
                returnedSQL = returnedSQL.Replace("#TERMINATION_PART#", terminations);
                returnedSQL = returnedSQL.Replace("#FILTERBYAPPS#", strFilterByApps);

                return returnedSQL;
            }
        }

        public string GetVisibleAgentsForUser(IQmeUserDependentApi api, SvFWUser user)
        {
            // Returns an empty string both for users with CanSeeAllReports and when no agent
            // target is visible.
            if (api.HasGlobalPermission(SvBuiltInGlobalPermissions.QME_IDs.CanSeeAllReports)) return "";

            // Single quotes in user names are doubled so each name stays one SQL string literal,
            // and a null name becomes ''.
            var targets =
                api.GetQueueTargetsForHistoryReports()
                    .Where(a => a.TargetType == SvTargetType.Agent)
                    .Select(a => "'" + (a.UserName ?? "").Replace("'", "''") + "'")
                    .ToList();
            if (targets.Count == 0) return string.Empty;

            var strAgents = string.Join(", ", targets);

            // Two agents, agent1 and agent2, give " IN ('agent1', 'agent2')" with a leading space,
            // ready to follow a column name.
            return string.Format(" IN ({0})", strAgents);
        }

        public string GetVisibleExtentionsForUser(IQmeUserDependentApi api)
        {
            // Works like GetVisibleAgentsForUser, but lists each agent target's Extension instead
            // of its user name.
            if (api.HasGlobalPermission(SvBuiltInGlobalPermissions.QME_IDs.CanSeeAllReports)) return "";

            var targets =
                api.GetQueueTargetsForHistoryReports()
                    .Where(a => a.TargetType == SvTargetType.Agent)
                    .Select(a => "'" + (a.Extension ?? "").Replace("'", "''") + "'")
                    .ToList();
            if (targets.Count == 0) return string.Empty;

            var strExtensions = string.Join(", ", targets);

            return string.Format(" IN ({0})", strExtensions);
        }

        public string GetVisibleQueueForUser(IQmeUserDependentApi api)
        {
            // An empty string for CanSeeAllReports, which CalculateSql treats as no queue
            // condition.
            if (api.HasGlobalPermission(SvBuiltInGlobalPermissions.QME_IDs.CanSeeAllReports)) return "";

            // Only application queues are listed, by label, with quotes doubled, so the labels
            // Sales and Help's give IN ('Sales', 'Help''s').
            var queues =
                api.GetQueuesWithVisibleHistoryReports()
                    .Where(q => q.Type == SvQueueType.Application)
                    .Select(q => "'" + (q.Label ?? "").Replace("'", "''") + "'")
                    .ToList();
            // A user who may see no queue gets IN (NULL), which is valid SQL and matches no call.
            var strQueues = queues.Count == 0 ? "NULL" : string.Join(", ", queues);

            return string.Format(" IN ({0})", strQueues);
        }

        protected override DirectoryInfo GetOutputPath()
        {
            // The folder is relative to the application base directory and is created on first
            // use, so the report file has somewhere to be written.
            DirectoryInfo directory = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Apps\QME\TempDocs"));
            if (!directory.Exists)
            {
                directory.Create();
            }
            return directory;
        }

        protected override bool CompleteEmailSend(string recipients, string mailSubject, string mailBody, FileInfo file, ISvMessageSourceBase messageSource)
        {
            // The mail sender is disposed when the method returns, whether or not sending
            // succeeded.
            using (var mailSender = new SvMailSender())
            {
                try
                {
                    string attachedFileFullPath;

                    // With no file, the body is replaced by the localized no-records message and
                    // the mail goes out with an empty attachment path.
                    if (file == null)
                    {
                        mailBody = messageSource.GetById("QueueShowReport_msg_NoRecordsFound");
                        attachedFileFullPath = "";
                    }
                    else
                    {
                        attachedFileFullPath = file.FullName;
                    }

                    mailSender.SendMail(recipients, mailSubject, mailBody, attachedFileFullPath, "");

                    _logger.Info("Sent mail to: " + recipients + " with subject " + mailSubject);

                    return true;
                }
                catch (Exception e)
                {
                    // Any failure is logged with its recipients and subject and reported as false
                    // instead of being thrown.
                    string message = "Unable to send e-mail message to address '" + recipients + "'. Subject='" + mailSubject + "'. Error=" + e.Message;

                    _logger.Error(message);
                }

                return false;
            }
        }

        #endregion ScheduledTaskBase methods

        #region API

        #region Public methods

        public string BuildFilterPart(ReportDateTimePeriods period, DateTime dStart, DateTime dEnd, string queues, string agents, string extentions, string classifications, string terminations, string filterByApps = null)
        {
            // Builds PERIOD:<period>, an optional |start and |end, then a §KEY:value section for
            // each non-empty filter, in a fixed order.
            string strFilter = "PERIOD:" + period;

            // DateTime.MinValue means no date, so a period without dates plus queues Q1 gives
            // PERIOD:<period>§QUEUES:Q1.
            if (dStart != DateTime.MinValue) strFilter += "|" + dStart.ToString("yyyy-MM-dd");
            if (dEnd != DateTime.MinValue) strFilter += "|" + dEnd.ToString("yyyy-MM-dd");

            if (queues.IsNotNullOrEmpty()) strFilter += "§QUEUES:" + queues;
            if (agents.IsNotNullOrEmpty()) strFilter += "§AGENTS:" + agents;
            if (extentions.IsNotNullOrEmpty()) strFilter += "§EXTENSIONS:" + extentions;
            if (classifications.IsNotNullOrEmpty()) strFilter += "§CLASSIFICATIONS:" + classifications;
            if (terminations.IsNotNullOrEmpty()) strFilter += "§TERMINATIONS:" + terminations;
            if (!string.IsNullOrEmpty(filterByApps)) strFilter += "§FILTERBYAPPS:" + filterByApps;

            _logger.DebugFormat("Built report filter: {0}", strFilter);

            return strFilter;
        }

        #endregion Public methods

        #endregion API

        #region Static variables

        /// <summary>
        /// Maps each filter key to its qmecdr column, matching the columns used by the default
        /// query in CalculateSql.
        /// </summary>
        private static readonly Dictionary<string, string> CONDITION_TO_FIELD_MAP = new Dictionary<string, string>
        {
            { "PERIOD", "CallStartTime" },
            { "AGENTS", "RouteToTargetUserName" },
            { "EXTENSIONS", "RouteToTargetNumber" },
            { "QUEUES", "QueueName" },
            { "CLASSIFICATIONS", "Classification" },
            { "TERMINATIONS", "TerminationReason" },
            { "FILTERBYAPPS", "FilterByApps" }
        };

        public static string CONDITION_FILTERBYAPPS_VAL_ALL = "all";
        public static string CONDITION_FILTERBYAPPS_VAL_QME = "qme";
        public static string CONDITION_FILTERBYAPPS_VAL_IVR = "ivr";

        #endregion Static variables

        /// <summary>
        /// dataSourceName is not used; every data source gets the same query built from the
        /// descriptor.
        /// </summary>
        protected override System.Data.DataTable GetDataTable(string dataSourceName, ReportDescriptor reportDescriptor, IReportBuilder reportBuilder)
        {
            string SQL = CalculateSql(reportDescriptor, reportBuilder);

            return IasDatabase.ExecuteQuery(SQL);
        }
    }
}
