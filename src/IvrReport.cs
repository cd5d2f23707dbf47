/*
 * Produces IVR call report data for scheduled reports. It turns report filter conditions into a
 * parameterised SQL WHERE clause and runs one of five queries over the IvrCdr tables. GetDataTable
 * and the sub-report callback both go through GetReportData. GetReportData builds the clause once
 * with GetSqlWhereClause, then dispatches on the dataset name to a query method that splices the
 * clause text into its SQL and passes the matching parameters. BuildFilterPart, GetSqlWhereClause
 * and GetFilterDescription share the same condition keys, for writing the filter string, building
 * SQL and producing localized text. CompleteEmailSend mails the finished report, putting a message
 * in place of the attachment when there is no file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ApplicationSuite.Base.Library;
using ApplicationSuite.Base.Library.Reporting;
using ApplicationSuite.Common.Interfaces;
using ApplicationSuite.Core.Mail;
using ApplicationSuite.Core.Logging;
using ApplicationSuite.Data.Entities;
using FW.Scheduler.Service;
using QME.Core.Engine.IVR.BusinessLogic.Calls;

namespace QME.Data.Plugins
{
    /// <summary>
    /// Scheduled report task that accepts only IvrScheduledReport schedules; its overrides give the
    /// base class the name, message source, output folder, field map and data for each data source.
    /// </summary>
    public class IvrReport : ScheduledReportTaskBase
    {
        /// <summary>
        /// Condition keys in the filter string. BuildFilterPart writes them and GetSqlWhereClause
        /// and GetFilterDescription read them, so a rename must be made in every place.
        /// </summary>
        private const string FILTER_TYPE_OUTCOMES = "OUTCOMES";
        private const string FILTER_TYPE_REFUSEDRSN = "REFUSEDRSN";
        private const string FILTER_TYPE_SERVICES = "IVRSERVICES";
        private const string FILTER_TYPE_BEHAVIOURS = "IVRBEHAVIOURS";
        private const string FILTER_TYPE_FILTERBYAPPS = "FILTERBYAPPS";

        /// <summary>
        /// Divisor applied in SQL to IvrCdr duration columns to express them in seconds: a stored
        /// 30,000,000 becomes 3. It equals the number of 100-nanosecond ticks in one second.
        /// </summary>
        private const int SQL_DURATION_TO_SECONDS_RATE = 10000000;

        /// <summary>
        /// Time unit for the TimePeriodAnalysis dataset; GetSqlDatePart turns it into a T-SQL
        /// DATEPART name, treating None as Hour.
        /// </summary>
        public enum GroupByTimeInterval
        {
            None = 0,
            Hour = 1,
            WeekDay = 2,
            MonthDay = 3,
            Month = 4
        }

        /// <summary>
        /// Maps each filter condition key to the report field it concerns; GetConditionToFieldMap
        /// hands it to the base class. FILTER_TYPE_SERVICE_ID and FILTER_TYPE_BEHAVIOUR_ID are
        /// declared further down but are const, so their values are fixed here. As static readonly
        /// fields they would still be null during this initializer, and the dictionary would throw
        /// on a null key while the class initializes.
        /// </summary>
        public static readonly Dictionary<string, string> CONDITION_TO_FIELD_MAP = new Dictionary<string, string>
        {
            { "PERIOD", "CallStartTime" },
            { "IVRSERVICES", "IvrService" },
            { "IVRBEHAVIOURS", "Behaviour" },
            { "OUTCOMES", "Outcome" },
            { "REFUSEDRSN", "RefusedReason" },
            { FILTER_TYPE_SERVICE_ID, "IvrServiceId" },
            { FILTER_TYPE_BEHAVIOUR_ID, "BehaviourId" },
            {FILTER_TYPE_FILTERBYAPPS, "FilterByApps" }
        };

        /// <summary>
        /// Keys the sub-report callback sets to narrow a query to one service or one behaviour;
        /// GetSqlWhereClause applies them only when the value parses as an int or a Guid.
        /// </summary>
        public const string FILTER_TYPE_SERVICE_ID = "IVRSERVICE_ID";
        public const string FILTER_TYPE_BEHAVIOUR_ID = "IVRBEHAVIOUR_ID";

        private readonly ILogger _logger;

        internal IvrReport(IUnitOfWorkProvider unitOfWork,
                           ILoggerFactory loggerFactory,
                           IReportBuilderFactory reportBuilderFactory,
                           IIasDatabaseFactory databaseFactory)
            : base(unitOfWork, loggerFactory, reportBuilderFactory, databaseFactory)
        {
            // Reads the base class LoggerFactory member, which is available because the base
            // constructor has already run; it is not the loggerFactory argument.
            _logger = LoggerFactory.GetLogger();
        }

        /// <summary>
        /// Builds the WHERE clause and its parameters from the filters once, then runs the query
        /// for the named dataset. Names must match one of the five cases exactly, including case;
        /// anything else throws ArgumentOutOfRangeException. Only TimePeriodAnalysis uses
        /// groupByTimePart.
        /// </summary>
        public DataTable GetReportData(string dataSetName, ReportFilterBuilder filters, GroupByTimeInterval groupByTimePart = GroupByTimeInterval.None)
        {
            _logger.Debug(LogBuilder.StartNew("GetReportData").KeyValue("DataSet Name", dataSetName));

            // Runs before the switch, so the filters are parsed even when the dataset name turns
            // out to be unknown.
            var whereClauseInfo = GetSqlWhereClause(filters);

            switch (dataSetName)
            {
                case "IvrServiceAndResultDataSet":
                    return GetReportDataForIvrServiceAndResultDataSet(whereClauseInfo);

                case "IvrServiceBehaviourAndResultDataSet":
                    return GetReportDataForIvrServiceBehaviourAndResultDataSet(whereClauseInfo);

                case "IvrCdrDataSet":
                    return GetReportDataForIvrCdrDataSet(whereClauseInfo);

                case "BusyChannels":
                    return GetReportDataGroupedByChannels(whereClauseInfo);

                case "TimePeriodAnalysis":
                    return GetTimePeriodAnalysisReport(groupByTimePart, whereClauseInfo);

                default:
                    throw new ArgumentOutOfRangeException("dataSetName", string.Format("Unexpected dataset name: {0}", dataSetName));
            }
        }

        /// <summary>
        /// Encodes a filter as text. It starts with PERIOD: and the period name, adds each set date
        /// as yyyy-MM-dd after a '|', then adds one '§'-prefixed KEY:values section per non-empty
        /// list, with the values joined by commas. With both dates unset, services Sales and
        /// Support and outcome Refused, the result is
        /// PERIOD:&lt;name&gt;§IVRSERVICES:Sales,Support§OUTCOMES:Refused. All four lists must be
        /// non-null because Count is read on each of them.
        /// </summary>
        public string BuildFilterPart(ReportDateTimePeriods period, DateTime dStart, DateTime dEnd, IList<string> ivrServices, IList<string> behaviours, IList<string> outcomes, IList<string> refusedrsn, string filterByApps = null)
        {
            string retFilter = string.Format("{0}:{1}", "PERIOD", period);

            // DateTime.MinValue marks an unset date, and that segment is left out.
            if (dStart != DateTime.MinValue)
                retFilter += string.Format("|{0:yyyy-MM-dd}", dStart);

            if (dEnd != DateTime.MinValue)
                retFilter += string.Format("|{0:yyyy-MM-dd}", dEnd);

            if (ivrServices.Count > 0)
                retFilter += string.Format("§{0}:{1}", FILTER_TYPE_SERVICES, string.Join(",", ivrServices));

            if (behaviours.Count > 0)
                retFilter += string.Format("§{0}:{1}", FILTER_TYPE_BEHAVIOURS, string.Join(",", behaviours));

            if (outcomes.Count > 0)
                retFilter += string.Format("§{0}:{1}", FILTER_TYPE_OUTCOMES, string.Join(",", outcomes));

            if (refusedrsn.Count > 0)
                retFilter += string.Format("§{0}:{1}", FILTER_TYPE_REFUSEDRSN, string.Join(",", refusedrsn));

            // filterByApps is written as one value; null or empty leaves the section out.
            if (!string.IsNullOrEmpty(filterByApps))
                retFilter += string.Format("§{0}:{1}", FILTER_TYPE_FILTERBYAPPS, filterByApps);

            _logger.DebugFormat("Built report filter: {0}", retFilter);
            return retFilter;
        }

        /// <summary>
        /// True for IvrScheduledReport schedules and any subclass of it, false for every other
        /// schedule.
        /// </summary>
        public override bool CanExecute(IasSchedule offlineSchedule)
        {
            return offlineSchedule is IvrScheduledReport;
        }

        /// <summary>
        /// Counts calls per outcome and per part of the call start time, across all days in the
        /// filter; grouping by hour gives rows for hours 0 to 23. 'set datefirst 1' makes Monday
        /// weekday 1 and Sunday 7 for the weekday grouping. The CASE folds NoBehaviourDefined and
        /// ResourcesExhausted into Refused. It and the DatePart expression are repeated in GROUP
        /// BY. If only one copy is changed, SQL Server rejects the select list.
        /// </summary>
        private DataTable GetTimePeriodAnalysisReport(
            GroupByTimeInterval groupByTimePart,
            Tuple<string, IEnumerable<SqlParameter>> whereClause)
        {
            // The inner joins keep only calls whose first behaviour and its service exist. They
            // also put the behaviour and service columns in scope for the WHERE parts.
            string commandText =
                "set datefirst 1;" +
                "select (CASE WHEN IvrCdr.[Result] = 'NoBehaviourDefined' OR IvrCdr.[Result] = 'ResourcesExhausted' THEN 'Refused' ELSE IvrCdr.[Result] END) AS [Outcome], " +
                string.Format("DatePart({0}, IvrCdr.[Start]) as [TimePart], ", GetSqlDatePart(groupByTimePart)) +
                " count(*) as [CallCount] " +
                " from IvrCdr " +
                " INNER JOIN IvrCdrBehaviours ON IvrCdrBehaviours.[Id] = IvrCdr.[FirstBehaviourId] " +
                " INNER JOIN IvrCdrIvrServices ON IvrCdrIvrServices.[Id] = IvrCdrBehaviours.[IvrServiceId] " +
                string.Format("{0} ", whereClause.Item1) +
                "Group by (CASE WHEN IvrCdr.[Result] = 'NoBehaviourDefined' OR IvrCdr.[Result] = 'ResourcesExhausted' THEN 'Refused' ELSE IvrCdr.[Result] END), " +
                string.Format("DatePart({0}, IvrCdr.[Start]) ", GetSqlDatePart(groupByTimePart));

            return IasDatabase.ExecuteQuery(commandText, whereClause.Item2.ToArray(), TimeSpan.FromDays(1));
        }

        /// <summary>
        /// Returns a fixed DATEPART name that is written straight into the query text. MonthDay
        /// maps to "day" (1 to 31), WeekDay to "weekday" and Month to "month" (1 to 12).
        /// </summary>
        private string GetSqlDatePart(GroupByTimeInterval groupByTimePart)
        {
            switch (groupByTimePart)
            {
                case GroupByTimeInterval.Hour:
                    return "hour";

                case GroupByTimeInterval.WeekDay:
                    return "weekday";

                case GroupByTimeInterval.MonthDay:
                    return "day";

                case GroupByTimeInterval.Month:
                    return "month";

                // None and unknown values group by hour.
                default:
                    return "hour";
            }
        }

        /// <summary>
        /// Parses the sTimeTrendDatePart report parameter. Only the lower-case letters h, w, d and
        /// m are recognised. Any other value, including upper case or null, falls to the default
        /// and gives Hour.
        /// </summary>
        private GroupByTimeInterval GetGroupByTimeInterval(string groupByTimePart)
        {
            switch (groupByTimePart)
            {
                case "h":
                    return GroupByTimeInterval.Hour;

                case "w":
                    return GroupByTimeInterval.WeekDay;

                case "d":
                    return GroupByTimeInterval.MonthDay;

                case "m":
                    return GroupByTimeInterval.Month;

                default:
                    return GroupByTimeInterval.Hour;
            }
        }

        /// <summary>
        /// Groups calls by service and folded outcome. Each row gives the call count, the highest
        /// IvrServiceCallsAtArrival in the group as used licenses, and the average and longest
        /// duration in seconds.
        /// </summary>
        private DataTable GetReportDataForIvrServiceAndResultDataSet(
            Tuple<string, IEnumerable<SqlParameter>> whereClause)
        {
            // Three calls to one service that ended NoBehaviourDefined, ResourcesExhausted and
            // Refused land in a single Refused row with Count 3.
            string commandText =
                "SELECT " +
                "     IvrCdrIvrServices.[Id] AS [IvrServiceId] " +
                "    ,IvrCdrIvrServices.[Name] AS [IvrServiceName] " +
                "    ,CASE WHEN IvrCdr.[Result] = 'NoBehaviourDefined' OR IvrCdr.[Result] = 'ResourcesExhausted' THEN 'Refused' ELSE IvrCdr.[Result] END AS [Outcome] " +
                "    ,COUNT(*) AS [Count] " +
                "    ,MAX(IvrCdr.[IvrServiceCallsAtArrival]) AS [IvrServiceUsedLicenses] " +
                string.Format("   ,AVG(IvrCdr.[Duration]) / {0} AS [AvgDuration] ", SQL_DURATION_TO_SECONDS_RATE) +
                string.Format("   ,MAX(IvrCdr.[Duration]) / {0} AS [MaxDuration] ", SQL_DURATION_TO_SECONDS_RATE) +
                "FROM IvrCdr " +
                "INNER JOIN IvrCdrBehaviours ON IvrCdrBehaviours.[Id] = IvrCdr.[FirstBehaviourId] " +
                "INNER JOIN IvrCdrIvrServices ON IvrCdrIvrServices.[Id] = IvrCdrBehaviours.[IvrServiceId] " +
                string.Format("{0} ", whereClause.Item1) +
                "GROUP BY " +
                "     IvrCdrIvrServices.[Id] " +
                "    ,IvrCdrIvrServices.[Name] " +
                "    ,CASE WHEN IvrCdr.[Result] = 'NoBehaviourDefined' OR IvrCdr.[Result] = 'ResourcesExhausted' THEN 'Refused' ELSE IvrCdr.[Result] END " +
                "";

            return IasDatabase.ExecuteQuery(commandText, whereClause.Item2.ToArray(), TimeSpan.FromDays(1));
        }

        /// <summary>
        /// Same figures as the service-and-result dataset, also split by the call's first behaviour
        /// id and name, so each service row is broken down per behaviour.
        /// </summary>
        private DataTable GetReportDataForIvrServiceBehaviourAndResultDataSet(
            Tuple<string, IEnumerable<SqlParameter>> whereClause)
        {
            string commandText =
                "SELECT " +
                "     IvrCdrIvrServices.[Id] AS [IvrServiceId] " +
                "    ,IvrCdrIvrServices.[Name] AS [IvrServiceName] " +
                "    ,IvrCdrBehaviours.[Id] AS [FirstBehaviourId] " +
                "    ,IvrCdrBehaviours.[Name] AS [FirstBehaviourName] " +
                "    ,CASE WHEN IvrCdr.[Result] = 'NoBehaviourDefined' OR IvrCdr.[Result] = 'ResourcesExhausted' THEN 'Refused' ELSE IvrCdr.[Result] END AS [Outcome] " +
                "    ,COUNT(*) AS [Count] " +
                "    ,MAX(IvrCdr.[IvrServiceCallsAtArrival]) AS [IvrServiceUsedLicenses] " +
                string.Format("   ,AVG(IvrCdr.[Duration]) / {0} AS [AvgDuration] ", SQL_DURATION_TO_SECONDS_RATE) +
                string.Format("   ,MAX(IvrCdr.[Duration]) / {0} AS [MaxDuration] ", SQL_DURATION_TO_SECONDS_RATE) +
                "FROM IvrCdr " +
                "INNER JOIN IvrCdrBehaviours ON IvrCdrBehaviours.[Id] = IvrCdr.[FirstBehaviourId] " +
                "INNER JOIN IvrCdrIvrServices ON IvrCdrIvrServices.[Id] = IvrCdrBehaviours.[IvrServiceId] " +
                string.Format("{0} ", whereClause.Item1) +
                "GROUP BY " +
                "     IvrCdrIvrServices.[Id] " +
                "    ,IvrCdrIvrServices.[Name] " +
                "    ,IvrCdrBehaviours.[Id] " +
                "    ,IvrCdrBehaviours.[Name] " +
                "    ,CASE WHEN IvrCdr.[Result] = 'NoBehaviourDefined' OR IvrCdr.[Result] = 'ResourcesExhausted' THEN 'Refused' ELSE IvrCdr.[Result] END " +
                "";

            return IasDatabase.ExecuteQuery(commandText, whereClause.Item2.ToArray(), TimeSpan.FromDays(1));
        }

        /// <summary>
        /// Returns one ungrouped row per call. It includes durations in seconds, the renamed
        /// license counts, and the names of the first behaviour, service and node. Outcome holds
        /// the folded result, and RefusedReason holds the raw result for refused calls and an empty
        /// string for all others. The extra inner join on IvrCdrNodes leaves out calls whose node
        /// row does not exist.
        /// </summary>
        private DataTable GetReportDataForIvrCdrDataSet(
            Tuple<string, IEnumerable<SqlParameter>> whereClause)
        {
            string commandText =
                "SELECT " +
                "     IvrCdr.[Id] " +
                "    ,IvrCdr.[Start] " +
                "    ,IvrCdr.[End] " +
                string.Format("   ,IvrCdr.[Duration] / {0} AS [Duration] ", SQL_DURATION_TO_SECONDS_RATE) +
                "    ,IvrCdr.[CallId] " +
                "    ,IvrCdr.[CallerNumber] " +
                "    ,IvrCdr.[CallerName] " +
                "    ,IvrCdr.[CalledNumber] " +
                "    ,IvrCdr.[RedirectingNumber] " +
                "    ,IvrCdr.[RedirectingName] " +
                "    ,IvrCdr.[LastTransferDestination] " +
                string.Format("   ,IvrCdr.[LastTransferRingDuration] / {0} AS [LastTransferRingDuration] ", SQL_DURATION_TO_SECONDS_RATE) +
                "    ,IvrCdr.[LastTransferAttempts] " +
                "    ,IvrCdr.[IvrServiceCallsAtArrival] AS [IvrServiceUsedLicenses] " +
                "    ,IvrCdr.[TotalIvrCallsAtArrival] AS [TotalIvrUsedLicenses] " +
                "    ,IvrCdr.[AvailableLicensesAtArrival] AS [AvailableLicenses] " +
                "    ,IvrCdr.[Iterations] " +
                "    ,IvrCdr.[PreviousIterationId] " +
                "    ,IvrCdr.[FirstIterationId] " +
                "    ,IvrCdr.[Result] " +
                "    ,IvrCdr.[IvrCdrNodeId] " +
                "    ,IvrCdr.[FirstBehaviourId] " +
                "    ,IvrCdrBehaviours.[Name] AS [FirstBehaviourName] " +
                "    ,IvrCdrBehaviours.[Type] AS [FirstBehaviourType] " +
                "    ,IvrCdrIvrServices.[Id] AS [IvrServiceId] " +
                "    ,IvrCdrIvrServices.[Name] AS [IvrServiceName] " +
                "    ,IvrCdrNodes.[Name] AS [Node] " +
                "    ,CASE WHEN IvrCdr.[Result] = 'NoBehaviourDefined' OR IvrCdr.[Result] = 'ResourcesExhausted' THEN 'Refused' ELSE IvrCdr.[Result] END AS [Outcome] " +
                "    ,CASE WHEN IvrCdr.[Result] = 'NoBehaviourDefined' OR IvrCdr.[Result] = 'ResourcesExhausted' THEN IvrCdr.[Result] ELSE '' END AS [RefusedReason] " +
                "FROM " +
                "    IvrCdr " +
                "INNER JOIN IvrCdrBehaviours ON IvrCdrBehaviours.[Id] = IvrCdr.[FirstBehaviourId] " +
                "INNER JOIN IvrCdrIvrServices ON IvrCdrIvrServices.[Id] = IvrCdrBehaviours.[IvrServiceId] " +
                "INNER JOIN IvrCdrNodes ON IvrCdrNodes.[Id] = IvrCdr.[IvrCdrNodeId] " +
                string.Format("{0} ", whereClause.Item1) +
                "";

            return IasDatabase.ExecuteQuery(commandText, whereClause.Item2.ToArray(), TimeSpan.FromDays(1));
        }

        private DataTable GetReportDataGroupedByChannels(
            Tuple<string, IEnumerable<SqlParameter>> whereClause)
        {
            // @calendar holds one row per 5-second sample from @dataini up to @datafine, numbered
            // from 0. @src_data gets the IVR calls that match the where clause and, when
            // @filterByApps is 'all', QMEcdr calls with QueueType PFIFO in the same range, each
            // tagged with the midnight of its start day. Each hourly pass counts, for every
            // sample, calls that started at or before it and end after it. It only considers calls
            // whose CallDay equals @CurrDay, so a call running past midnight counts only in
            // samples on its start day.
            string commandText = @"set language english;  
                        declare @calendar table  
                        (     
                            interval int ,    
                            dOra datetime   
                        );     
                          
                        declare @Campionatura table     
                        (     
                            interval int ,    
                            dOra datetime,    
                            numChiamate float   
                        );   

                        declare @dataini as datetime   
                        declare @datafine as datetime   
                        declare @seconds as int   
                        declare @filterByApps as varchar(10)

                        set @seconds = 5                             
                        set @dataini = @From
                        set @datafine = @To
                        set @filterByApps = @sFilterByApps
                          
                        declare @inc as int   
                        set @inc = 0    
                        declare @CurOra as datetime   
                        set @CurOra = @dataini   
                           
                        while @CurOra < @datafine   
                        begin  
                        	insert into @calendar values(@inc, @CurOra)    
                        	set @CurOra = DATEADD(ss, @seconds, @CurOra)   
                        	set @inc = @inc +1    
                        end    
                        
                        declare @src_data table 
                        ( 
                       	    id uniqueidentifier, 
                       	    CallDay datetime, 
                       	    DateTimeStart datetime, 
                       	    DateTimeEnd datetime 
                        ); 
                        
                        insert into @src_data 
                        select 
                        IvrCdr.id, 
                        DATEADD(dd, DATEDIFF(dd, 0, [start] ), 0) as CallDay, 
                        [start] , 
                        [end] 
                        from IvrCdr  
                        INNER JOIN IvrCdrBehaviours ON IvrCdrBehaviours.[Id] = IvrCdr.[FirstBehaviourId]
						INNER JOIN IvrCdrIvrServices ON IvrCdrIvrServices.[Id] = IvrCdrBehaviours.[IvrServiceId]
                        /*where clause*/
                        {0} 
                        and [start]  between @dataini and @datafine

                        if @filterByApps = 'all'
                        begin
	                        insert into @src_data  
	                        select  
	                        QmeCdr.id,  
	                        DATEADD(dd, DATEDIFF(dd, 0, [CallStartTime] ), 0) as CallDay,  
	                        [CallStartTime] ,  
	                        [CallEndTime]  
	                        from QMEcdr 
	                        /*where clause*/ 
	                        WHERE (QmeCdr.[CallStartTime] >= @From AND QmeCdr.[CallStartTime] < @To)  
	                        and [CallStartTime]  between @dataini and @datafine 
	                        and QueueType = 'PFIFO'
                        end
                           
                        declare @tick_for_period as int   
                        set @tick_for_period = 1800 / @seconds   
                           
                        declare @CurrStep as datetime   
                        declare @NextStep as datetime   
                        declare @CurrDay as datetime   
                           
                        set @CurrStep = @dataini   
                        set @CurrDay = @dataini   
                           
                        declare @strMsg as varchar(255)   
                        while @CurrStep < @datafine   
                        begin   
                            set @NextStep = DATEADD(hour,1, @CurrStep)

                       	    insert into @Campionatura    
                            select (a.interval / @tick_for_period) % 48 as IntervalID, a.dora as dora, count(c.Id) as NUM_OUT  
                            from    
                            (select * from @calendar where dOra >= @CurrStep and dora < @NextStep) a    
                            left join    
                            (select id, DateTimeStart, DateTimeEnd from @src_data where CallDay = @CurrDay) c   
                            on a.dora >= c.DateTimeStart  and a.dora < C.DateTimeEnd   
                            group by a.interval, a.dora   
                            order by  a.dora  
                           
                            if DATEPART(day, @CurrStep) != DATEPART(day, @NextStep)    
                            begin   
                                set @CurrDay = DATEADD(day,1, @CurrDay) 
                            end   
                            set @CurrStep = @NextStep   
                        end    
                        
                        select  t1.interval as intervalID, 
                                t1.inizio as dora, 
                                t1.maxc as maxCollision, 
                                t1.avgc as avgCollision, 
                                min(t2.dora) firstMaxCollision, 
                                DATEDIFF(day, @dataini, @datafine) as numdays
                        from
                        (
                            select interval, 
                            min(dora) as inizio, 
                            max(numChiamate) as maxc, 
                            avg(numChiamate) as avgc 
                            from @Campionatura group by interval
                        ) as t1   
                        inner join @Campionatura as t2   
                            on t1.interval = t2.interval 
                            and t1.maxc = t2.numChiamate
                        group by t1.interval,t1.inizio, t1.maxc, t1.avgc   
                        order by t1.interval asc";

            // @tick_for_period is 1800 / 5 = 360 samples per half hour, so (interval / 360) % 48
            // gives the slot. Sample 800, which is 4000 seconds in, is slot 2. Sample 17280,
            // exactly one day in, wraps back to slot 0. Slots match clock half-hours only when
            // @dataini is midnight. Any brace in the script other than {0} would make
            // string.Format throw.
            commandText = string.Format(commandText, whereClause.Item1);

            // The final select returns, per slot: its earliest sample time, maxCollision and
            // avgCollision over all sampled days, the earliest sample that reached the maximum,
            // and numdays as the whole days between @dataini and @datafine. numChiamate is float,
            // so avgCollision keeps fractions.
            return IasDatabase.ExecuteQuery(commandText, whereClause.Item2.ToArray(), TimeSpan.FromDays(1));
        }

        private static Tuple<string, IEnumerable<SqlParameter>> GetSqlWhereClause(ReportFilterBuilder filterBuilder)
        {
            var whereClauseParts = new List<string>();
            var whereClauseParameters = new List<SqlParameter>();

            DateTime dStart, dEnd;
            // @To is dEnd plus one day and the comparison is strict, so when dEnd is a midnight
            // date the whole end day is included.
            if (filterBuilder.GetPeriodValues(out dStart, out dEnd))
            {
                whereClauseParts.Add("IvrCdr.[Start] >= @From AND IvrCdr.[Start] < @To");

                whereClauseParameters.Add(new SqlParameter("@From", SqlDbType.DateTime) {Value = dStart});
                whereClauseParameters.Add(new SqlParameter("@To", SqlDbType.DateTime) {Value = dEnd.AddDays(1)});
            }

            int serviceId;
            Guid behaviourId;

            // @sFilterByApps gets a parameter but no WHERE part; among the queries here only the
            // BusyChannels script reads it.
            if (filterBuilder.HasCondition(FILTER_TYPE_FILTERBYAPPS))
            {
                string filterByApps = filterBuilder.GetCondition(FILTER_TYPE_FILTERBYAPPS, exactCompare: true, caseSensitive: false);
                whereClauseParameters.Add(new SqlParameter("@sFilterByApps", SqlDbType.VarChar) { Value = filterByApps });
            }

            // TryParse returns false for a null or non-numeric value, and the service id part is
            // then left out; the behaviour Guid below works the same way.
            if (Int32.TryParse(filterBuilder.GetCondition(FILTER_TYPE_SERVICE_ID, exactCompare: true, caseSensitive: false), out serviceId))
            {
                whereClauseParts.Add("IvrCdrIvrServices.[Id] = @ServiceId");
                whereClauseParameters.Add(new SqlParameter("@ServiceId", SqlDbType.Int) { Value = serviceId });
            }

            if (Guid.TryParse(filterBuilder.GetCondition(FILTER_TYPE_BEHAVIOUR_ID, exactCompare: true, caseSensitive: false), out behaviourId))
            {
                whereClauseParts.Add("IvrCdrBehaviours.[Id] = @BehaviourId");
                whereClauseParameters.Add(new SqlParameter("@BehaviourId", SqlDbType.UniqueIdentifier) { Value = behaviourId });
            }

            // Services and behaviours in these lists are matched by name, while the id conditions
            // above match by key; both kinds can apply at once.
            var serviceList = filterBuilder.GetConditionList(FILTER_TYPE_SERVICES);
            if (serviceList.Count > 0)
            {
                var argList = new List<string>();
                for (int i = 0; i < serviceList.Count; i++)
                {
                    argList.Add(string.Format("@Service{0}", i));
                    whereClauseParameters.Add(new SqlParameter(string.Format("@Service{0}", i), SqlDbType.NVarChar) { Value = serviceList[i] });
                }
                whereClauseParts.Add(string.Format("IvrCdrIvrServices.[Name] IN ({0})", string.Join(",", argList)));
            }

            var behaviourList = filterBuilder.GetConditionList(FILTER_TYPE_BEHAVIOURS);
            if (behaviourList.Count > 0)
            {
                var argList = new List<string>();
                for (int i = 0; i < behaviourList.Count; i++)
                {
                    argList.Add(string.Format("@Behaviour{0}", i));
                    whereClauseParameters.Add(new SqlParameter(string.Format("@Behaviour{0}", i), SqlDbType.NVarChar) { Value = behaviourList[i] });
                }
                whereClauseParts.Add(string.Format("IvrCdrBehaviours.[Name] IN ({0})", string.Join(",", argList)));
            }

            var outcomeList = filterBuilder.GetConditionList(FILTER_TYPE_OUTCOMES);
            if (outcomeList.Count > 0)
            {
                // The queries report NoBehaviourDefined and ResourcesExhausted as Refused, so
                // selecting Refused also matches both raw values. Outcomes X and Refused become
                // @Outcome0 to @Outcome3 for X, Refused, ResourcesExhausted and
                // NoBehaviourDefined.
                if (outcomeList.Contains(Outcome.Refused.ToString()))
                {
                    outcomeList.Add(RefusedReason.ResourcesExhausted.ToString());
                    outcomeList.Add(RefusedReason.NoBehaviourDefined.ToString());
                }
                var argList = new List<string>();
                for (int i = 0; i < outcomeList.Count; i++)
                {
                    argList.Add(string.Format("@Outcome{0}", i));
                    whereClauseParameters.Add(new SqlParameter(string.Format("@Outcome{0}", i), SqlDbType.NVarChar) { Value = outcomeList[i] });
                }
                whereClauseParts.Add(string.Format("IvrCdr.[Result] IN ({0})", string.Join(",", argList)));
            }

            // Refused reasons also filter IvrCdr.[Result] and are ANDed with the outcome part, so
            // a call must satisfy both lists. Outcome Refused together with reason
            // ResourcesExhausted leaves only ResourcesExhausted calls.
            var refusedReasonList = filterBuilder.GetConditionList(FILTER_TYPE_REFUSEDRSN);
            if (refusedReasonList.Count > 0)
            {
                var argList = new List<string>();
                for (int i = 0; i < refusedReasonList.Count; i++)
                {
                    argList.Add(string.Format("@Reason{0}", i));
                    whereClauseParameters.Add(new SqlParameter(string.Format("@Reason{0}", i), SqlDbType.NVarChar) { Value = refusedReasonList[i] });
                }
                whereClauseParts.Add(string.Format("IvrCdr.[Result] IN ({0})", string.Join(",", argList)));
            }

            // Merge SQL where clause parts
            string sWhereClause = "";
            if (whereClauseParts.Any())
            {
                // Each part is wrapped in parentheses so that an OR inside one part stays inside
                // it; two parts give " WHERE (a) AND (b)".
                sWhereClause = " WHERE " + string.Join(" AND ", whereClauseParts.Select(part => string.Format("({0})", part)));
            }
            
            
            return new Tuple<string, IEnumerable<SqlParameter>>(sWhereClause, whereClauseParameters);
        }

        /// <summary>
        /// Returns the callback that fills a sub-report's data source. It narrows the filters to
        /// the sub-report's IvrServiceId and BehaviourId parameters. Data sources listed in
        /// detailsDataSets get an empty table unless showDetails is set; all other data sources are
        /// always queried. No time grouping is passed, so a TimePeriodAnalysis sub-report groups by
        /// hour.
        /// </summary>
        protected override Func<string /*dataSourceName*/, SubreportInfo /*subreportInfo*/, ReportFilterBuilder /*filters*/, bool /*showDetails*/, DataTable /*dataTable*/> GetSubReportDataProcessor()
        {
            return (dataSourceName, subreportInfo, filters, showDetails) =>
                {
                    string sServiceId = subreportInfo.Parameters["IvrServiceId"].FirstOrDefault();
                    string sBehaviourId = subreportInfo.Parameters["BehaviourId"].FirstOrDefault();
                    // A null detailsDataSets entry is treated as an empty list, so no data source
                    // counts as a detail one and every source is queried.
                    IList<string> dataSetNames = subreportInfo.Parameters["detailsDataSets"] ?? new List<string>();

                    // Ids that do not parse as an int or a Guid are ignored later by
                    // GetSqlWhereClause, so the query is then not narrowed by them.
                    var reportFilter = filters
                        .SetCondition(IvrReport.FILTER_TYPE_SERVICE_ID, sServiceId)
                        .SetCondition(IvrReport.FILTER_TYPE_BEHAVIOUR_ID, sBehaviourId);

                    DataTable dataTable;
                    if (showDetails || !dataSetNames.Contains(dataSourceName))
                        dataTable = GetReportData(dataSourceName, reportFilter);
                    else
                        dataTable = new DataTable();
                    return dataTable;
                };
        }

        protected override string GetName()
        {
            return "IvrReport";
        }

        /// <summary>
        /// Loads the Ias.Web assembly by name for the base class; Assembly.Load throws if it cannot
        /// be found.
        /// </summary>
        protected override Assembly GetAssemblyToInclude()
        {
            return Assembly.Load("Ias.Web");
        }

        /// <summary>
        /// Supplies the message source for the given culture, used to look up localized texts by
        /// id.
        /// </summary>
        protected override ISvMessageSourceBase GetMessageSource(CultureInfo cultureInfo)
        {
            return new IvrReportMessageSource(cultureInfo);
        }

        protected override Dictionary<string, string> GetConditionToFieldMap()
        {
            return CONDITION_TO_FIELD_MAP;
        }

        /// <summary>
        /// Builds a readable filter summary. It starts with the localized date-range text, both
        /// dates as dd/MM/yyyy, then appends ", label values" for services, behaviours, outcomes
        /// and refused reasons. Outcomes and reasons are looked up as message ids, so Refused shows
        /// the text of outcome_Refused.
        /// </summary>
        public override string GetFilterDescription(ReportFilterBuilder reportFilterBuilder, ISvMessageSourceBase messageSource)
        {
            string ret = "";

            DateTime dStart, dEnd;
            if (reportFilterBuilder.GetPeriodValues(out dStart, out dEnd))
                ret = string.Format(messageSource.GetById("ReportFilterPane_FilterDescription_DatePart"), dStart.ToString("dd/MM/yyyy"), dEnd.ToString("dd/MM/yyyy"));

            var serviceList = reportFilterBuilder.GetConditionList(IvrReport.FILTER_TYPE_SERVICES);
            if (serviceList.Count > 0)
                ret += string.Format(", {0} {1}", messageSource.GetById("ReportFilterPane_FilterDescription_IvrService"), string.Join(", ", serviceList));

            var behaviourList = reportFilterBuilder.GetConditionList(IvrReport.FILTER_TYPE_BEHAVIOURS);
            if (behaviourList.Count > 0)
                ret += string.Format(", {0} {1}", messageSource.GetById("ReportFilterPane_FilterDescription_Behaviours"), string.Join(", ", behaviourList));

            var outcomeList = reportFilterBuilder.GetConditionList(IvrReport.FILTER_TYPE_OUTCOMES);
            if (outcomeList.Count > 0)
            {
                ret += string.Format(", {0} {1}", messageSource.GetById("ReportFilterPane_FilterDescription_Outcome"), string.Join(", ",
                    outcomeList.Select(elem => GetFilterValueDescription(messageSource, "outcome_", elem))));
            }

            var refusedReasonList = reportFilterBuilder.GetConditionList(IvrReport.FILTER_TYPE_REFUSEDRSN);
            if (refusedReasonList.Count > 0)
            {
                ret += string.Format(", {0} {1}", messageSource.GetById("ReportFilterPane_FilterDescription_RefusedRsn"), string.Join(", ",
                        refusedReasonList.Select(elem => GetFilterValueDescription(messageSource, "refuse_", elem))));
            }
            // Without a period the text begins with ", ". TrimStart() runs before TrimStart(','),
            // so only the comma is removed and the following space stays.
            ret = ret.TrimStart().TrimStart(',');
            return ret;
        }

        /// <summary>
        /// Reads the time grouping from the sTimeTrendDatePart report parameter. Without it None is
        /// passed, which GetSqlDatePart also groups by hour.
        /// </summary>
        protected override DataTable GetDataTable(string dataSourceName, ReportDescriptor reportDescriptor, IReportBuilder reportBuilder)
        {
            GroupByTimeInterval groupByTimePart = reportDescriptor.Parameters.ContainsKey("sTimeTrendDatePart")
                ? GetGroupByTimeInterval(reportDescriptor.Parameters["sTimeTrendDatePart"])
                : GroupByTimeInterval.None;

            return GetReportData(dataSourceName, reportDescriptor.Filters, groupByTimePart);
        }

        /// <summary>
        /// Returns Apps\QME\TempDocs under the application base directory, creating it when
        /// missing; DirectoryInfo.Create does nothing if the folder already exists.
        /// </summary>
        protected override DirectoryInfo GetOutputPath()
        {
            var outputFolder = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Apps\\QME\\TempDocs"));
            if (!outputFolder.Exists)
            {
                outputFolder.Create();
            }
            return outputFolder;
        }

        /// <summary>
        /// Sends the report by mail and reports success as a bool instead of throwing. A null file
        /// means there is no output: the body is replaced with the NoRecordsFound text and an empty
        /// attachment path is passed. Any exception is logged with recipients, subject and message
        /// and returns false, and the sender is disposed in both cases.
        /// </summary>
        protected override bool CompleteEmailSend(string recipients, string mailSubject, string mailBody, FileInfo file, ISvMessageSourceBase messageSource)
        {
            using (var sender = new SvMailSender())
            {
                try
                {
                    var attachment = string.Empty;
                    if (file == null)
                    {
                        mailBody = messageSource.GetById("NoRecordsFound");
                    }
                    else
                    {
                        attachment = file.FullName;
                    }
                    sender.SendMail(recipients, mailSubject, mailBody, attachment, "");
                    _logger.Info("Sent mail to: " + recipients + " with subject " + mailSubject);
                    return true;
                }
                catch (Exception e)
                {
                    string msg = "Unable to send e-mail message to address '" + recipients + "'. Subject='" + mailSubject + "'. Error=" + e.Message;
                    _logger.Error(msg);
                    return false;
                }
            }
        }


        /// <summary>
        /// Looks up the message with id baseId + extraId and returns emptyVal for a null or empty
        /// value; baseId "refuse_" with "ResourcesExhausted" looks up refuse_ResourcesExhausted.
        /// </summary>
        private static string GetFilterValueDescription(ISvMessageSourceBase messageSource, string baseId, string extraId, string emptyVal = "-")
        {
            return string.IsNullOrEmpty(extraId) ? emptyVal : messageSource.GetById(baseId + extraId);
        }
    }
}
