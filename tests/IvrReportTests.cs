/*
 * Runs the IVR report end to end and compares the dataset rows in its report file, and the text of
 * the sent mail, with fixed strings. Each test gets its own Platform, seeded with two services,
 * three behaviours and five calls. It then builds a December 2026 custom-period filter through
 * IvrReport.BuildFilterPart and runs the schedule. xUnit makes a new instance for each test, so
 * the constructor seeds, and Dispose tears down, once per test.
 */
using System;
using System.Linq;
using ApplicationSuite.Base.Library.Reporting;
using ApplicationSuite.Data.Entities;
using Xunit;

namespace QME.Data.Plugins.Tests
{
    public class IvrReportTests : IDisposable
    {
        /// <summary>
        /// Behaviour ids, inserted as text and referenced by the calls' FirstBehaviourId.
        /// </summary>
        private const string WELCOME = "00000000-0000-0000-0000-0000000000b1";
        private const string MENU = "00000000-0000-0000-0000-0000000000b2";
        private const string QUEUE = "00000000-0000-0000-0000-0000000000b3";

        private readonly Platform _platform = new Platform();

        public IvrReportTests()
        {
            // Welcome and Menu belong to service 1 (Main), and Queue to service 2 (Sales line).
            // Calls i1 to i4 fall in December 2026, while i5, on 30 November, lies outside the
            // period every test builds and never counts. i2 and i3 carry the two refusal results
            // that the report folds into Refused.
            _platform.Sql("INSERT INTO IvrCdrIvrServices VALUES (1, 'Main'), (2, 'Sales line');" +
                          "INSERT INTO IvrCdrBehaviours VALUES ('" + WELCOME + "', 'Welcome', 'Menu', 1), ('" + MENU + "', 'Menu', 'Menu', 1), ('" + QUEUE + "', 'Queue', 'Transfer', 2);" +
                          "INSERT INTO IvrCdrNodes VALUES (1, 'Node A');" +
                          "INSERT INTO IvrCdr (Id, Start, Duration, Result, IvrCdrNodeId, FirstBehaviourId, IvrServiceCallsAtArrival, TotalIvrCallsAtArrival) VALUES " +
                          "('i1', '2026-12-01 09:00:00', 25000000, 'Completed', 1, '" + WELCOME + "', 3, 7)," +
                          "('i2', '2026-12-01 10:00:00', 10000000, 'ResourcesExhausted', 1, '" + MENU + "', 4, 8)," +
                          "('i3', '2026-12-02 10:00:00', 10000000, 'NoBehaviourDefined', 1, '" + QUEUE + "', 1, 8)," +
                          "('i4', '2026-12-31 23:30:00', 50000000, 'Completed', 1, '" + WELCOME + "', 2, 5)," +
                          "('i5', '2026-11-30 23:30:00', 50000000, 'Completed', 1, '" + WELCOME + "', 9, 9);");
        }

        public void Dispose()
        {
            _platform.Dispose();
        }

        /// <summary>
        /// Every schedule covers 1 to 31 December 2026 with the IvrServiceSummary layout. An empty
        /// array puts no limit on that selection, as the first test shows.
        /// </summary>
        private IvrScheduledReport Summary(string[] services, string[] behaviours, string[] outcomes, string[] refusedReasons)
        {
            var report = _platform.Container.Resolve<IvrReport>();
            return new IvrScheduledReport
            {
                TaskName = "IvrReport",
                Layout = "IvrServiceSummary",
                Filter = report.BuildFilterPart(ReportDateTimePeriods.Custom, new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), services, behaviours, outcomes, refusedReasons)
            };
        }

        /// <summary>
        /// Joins every table of that name in the report file, one per subreport: values by commas,
        /// rows by semicolons and tables by " | ".
        /// </summary>
        private static string Rows(IasSchedule schedule, string table, params string[] columns)
        {
            return string.Join(" | ", Platform.Tables(schedule.ReportFile).Where(t => t.Key == table)
                .Select(t => string.Join(";", t.Value.Select(row => string.Join(",", columns.Select(c => row[c]))))));
        }

        [Fact]
        public void ServiceSummaryHasASubreportPerServiceAndPerBehaviourWithCallsOnlyWhenDetailsAreAsked()
        {
            var summary = Summary(new string[0], new string[0], new string[0], new string[0]);
            summary.Parameters["bShowDetails"] = "true";

            Assert.True(_platform.Run(summary));
            // Main Completed is i1 and i4. The average of 25000000 and 50000000 is 37500000,
            // expected as 3.75. Its used licenses, 3, is the larger of their 3 and 2.
            Assert.Equal("1,Main,Completed,2,3.75,3;1,Main,Refused,1,1,4;2,Sales line,Refused,1,1,1",
                Rows(summary, "IvrServiceAndResultDataSet", "IvrServiceId", "IvrServiceName", "Outcome", "Count", "AvgDuration", "IvrServiceUsedLicenses"));
            // There is one behaviour table per row of the service table. Main's Welcome and Menu
            // rows therefore repeat under each of Main's two outcome rows, followed by Sales
            // line's Queue row.
            Assert.Equal("1,Welcome,Completed,2,3;1,Menu,Refused,1,4 | 1,Welcome,Completed,2,3;1,Menu,Refused,1,4 | 2,Queue,Refused,1,1",
                Rows(summary, "IvrServiceBehaviourAndResultDataSet", "IvrServiceId", "FirstBehaviourName", "Outcome", "Count", "IvrServiceUsedLicenses"));
            // There is one call table per behaviour row, five in all, and a Completed call has an
            // empty refused reason.
            Assert.Equal("i1,Completed,,3,7;i4,Completed,,2,5 | i2,Refused,ResourcesExhausted,4,8 | i1,Completed,,3,7;i4,Completed,,2,5 | i2,Refused,ResourcesExhausted,4,8 | i3,Refused,NoBehaviourDefined,1,8",
                Rows(summary, "IvrCdrDataSet", "Id", "Outcome", "RefusedReason", "IvrServiceUsedLicenses", "TotalIvrUsedLicenses"));

            var withoutDetails = Summary(new string[0], new string[0], new string[0], new string[0]);
            Assert.True(_platform.Run(withoutDetails));
            // No columns are named, so only the shape shows: five tables as with details, none
            // holding two or more rows.
            Assert.Equal(" |  |  |  | ", Rows(withoutDetails, "IvrCdrDataSet"));
        }

        [Fact]
        public void RefusedFoldsInBothRefusalResultsAndEveryFilterNarrowsAndIsDescribed()
        {
            var refused = Summary(new string[0], new string[0], new[] { "Refused" }, new string[0]);
            Assert.True(_platform.Run(refused));
            // ResourcesExhausted (i2, Main) and NoBehaviourDefined (i3, Sales line) both count as
            // Refused.
            Assert.Equal("1,Refused,1;2,Refused,1", Rows(refused, "IvrServiceAndResultDataSet", "IvrServiceId", "Outcome", "Count"));

            // Behaviours Menu and Queue drop i1 and i4, and the reason ResourcesExhausted drops
            // i3, which leaves only i2.
            var narrowed = Summary(new[] { "Main", "Sales line" }, new[] { "Menu", "Queue" }, new[] { "Refused", "Completed" }, new[] { "ResourcesExhausted" });
            Assert.True(_platform.Run(narrowed));
            Assert.Equal("1,Refused,1", Rows(narrowed, "IvrServiceAndResultDataSet", "IvrServiceId", "Outcome", "Count"));
            // The mail describes every filter, with dates as dd/MM/yyyy. Completed appears as its
            // text key, because the message source returns a key unchanged when its file lacks it.
            Assert.Contains(_platform.Mails(), mail => mail.Contains("Period: 01/12/2026 - 31/12/2026, IVR services: Main, Sales line, Behaviours: Menu, Queue, " +
                                                                    "Outcomes: Refused, ReportIvr_outcome_Completed, Refused reasons: Resources exhausted"));
        }
    }
}
