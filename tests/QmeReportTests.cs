/*
 * Tests the QME report task against seeded calls. It checks that BuildFilterPart's filter narrows
 * the default query, that a schedule's own query template has every placeholder replaced, and that
 * a user's queue history rights or global permission limit an unfiltered report. Each run goes
 * through Platform.Run, and the call ids are read back from the single table in the report file.
 */
using System;
using System.Linq;
using ApplicationSuite.Base.Library.Reporting;
using ApplicationSuite.Data.Entities;
using QME.API;
using Xunit;

namespace QME.Data.Plugins.Tests
{
    public class QmeReportTests : IDisposable
    {
        private readonly Platform _platform = new Platform();

        /// <summary>c1 passes every filter; each other call differs from it in one field.</summary>
        public QmeReportTests()
        {
            // carol may view Sales and Internal history, and Internal is the only queue with type
            // 2. alice is the Sales target on 201, bob is the Support target on 202, and only dave
            // holds CanSeeAllReports.
            _platform.Sql("INSERT INTO qmecdr (Id, CallStartTime, QueueName, QueueType, RouteToTargetUserName, RouteToTargetNumber, Classification, TerminationReason) VALUES " +
                          "('c1', '2026-12-01 10:00:00', 'Sales', 'PFIFO', 'alice', '201', 'Gold', 'Answered')," +
                          "('c2', '2026-12-01 10:00:00', 'Sales', 'PFIFO', 'bob', '201', 'Gold', 'Answered')," +
                          "('c3', '2026-12-01 10:00:00', 'Sales', 'PFIFO', 'alice', '299', 'Gold', 'Answered')," +
                          "('c4', '2026-12-31 23:00:00', 'Support', 'PFIFO', 'alice', '201', 'Gold', 'Answered')," +
                          "('c5', '2026-12-01 10:00:00', 'Sales', 'PFIFO', 'alice', '201', 'Silver', 'Answered')," +
                          "('c6', '2026-12-01 10:00:00', 'Sales', 'PFIFO', 'alice', '201', 'Gold', 'Abandoned')," +
                          "('c7', '2026-11-30 23:59:59', 'Sales', 'PFIFO', 'alice', '201', 'Gold', 'Answered')," +
                          "('c8', '2026-12-01 10:00:00', 'Sales', 'OTHER', 'alice', '201', 'Gold', 'Answered');" +
                          "INSERT INTO Queues VALUES ('Sales', 1), ('Support', 1), ('Internal', 2);" +
                          "INSERT INTO QueueHistoryViewers VALUES ('Sales', 'carol'), ('Internal', 'carol');" +
                          "INSERT INTO QueueTargets VALUES ('Sales', 1, 'alice', '201'), ('Support', 1, 'bob', '202');" +
                          "INSERT INTO GlobalPermissions VALUES ('dave', 'CanSeeAllReports');");
        }

        public void Dispose()
        {
            _platform.Dispose();
        }

        private QmeReport Report
        {
            get { return _platform.Container.Resolve<QmeReport>(); }
        }

        private string Filter(string queues, string agents, string extensions, string classifications, string terminations, string filterByApps = null)
        {
            // The period covers 1 to 31 December 2026. A null argument leaves that field
            // unfiltered, as the template test shows.
            return Report.BuildFilterPart(ReportDateTimePeriods.Custom, new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), queues, agents, extensions, classifications, terminations, filterByApps);
        }

        private string CallIds(IasSchedule schedule)
        {
            Assert.True(_platform.Run(schedule));
            // Joins the Id column of the report's only table in file order, for example "c1,c3".
            return string.Join(",", Platform.Tables(schedule.ReportFile).Single().Value.Select(row => row["Id"]));
        }

        [Fact]
        public void DefaultQueryIsNarrowedByEveryFilterAndMailedWithItsFileAndDescription()
        {
            var schedule = new IasSchedule { TaskName = "QMEReport", Layout = "QmeCdr", Filter = Filter("Sales", "alice", "201", "Gold", "Answered") };

            // c4 falls inside the period, since dave sees it below, so the Sales filter is what
            // drops it. c8 drops out through its QueueType, which no filter names.
            Assert.Equal("c1", CallIds(schedule));
            var mail = _platform.Mails().Single();
            Assert.Contains("Period: 01/12/2026 - 31/12/2026, Queues: Sales, Agents: alice, Extensions: 201, Classifications: Gold, Terminations: Answered", mail);
            Assert.Contains(System.IO.Path.GetFileName(schedule.ReportFile), mail);
        }

        [Fact]
        public void QueryTemplateGetsEveryPlaceholder()
        {
            var schedule = new IasSchedule { TaskName = "QMEReport", Layout = "QmeCdr", Filter = Filter("Sales", "alice", null, null, "Answered", "all") };
            // With extension and classification unfiltered, c3 and c5 stay. c8 stays because this
            // template tests no QueueType. The date, queue, agent and termination placeholders
            // drop c7, c4, c2 and c6.
            schedule.Parameters["sQuery"] = "SELECT Id FROM qmecdr WHERE CallStartTime #DATE_PART# AND QueueName #QUEUE_PART# AND RouteToTargetUserName #AGENT_PART#" +
                                            " AND RouteToTargetNumber #EXTENSION_PART# AND Classification #CLASSIFICATION_PART# AND TerminationReason #TERMINATION_PART#" +
                                            " AND CallStartTime >= '#DATE_START#' AND CallStartTime <= '#DATE_END#' AND '#FILTERBYAPPS#' = 'all'";

            Assert.Equal("c1,c3,c5,c8", CallIds(schedule));
        }

        [Fact]
        public void UserWithoutQueueFilterSeesTheQueuesWhoseHistoryTheyMaySeeOrAllWithThePermission()
        {
            var filter = Filter(null, null, null, null, null);

            // carol gets only Sales calls, so Support's c4 is missing, and dave's permission adds
            // it. c7, which is before the period, and c8 are out for both.
            Assert.Equal("c1,c2,c3,c5,c6", CallIds(new IasSchedule { TaskName = "QMEReport", Layout = "QmeCdr", Filter = filter, UserName = "carol" }));
            Assert.Equal("c1,c2,c3,c4,c5,c6", CallIds(new IasSchedule { TaskName = "QMEReport", Layout = "QmeCdr", Filter = filter, UserName = "dave" }));

            var carol = QmeApiFactory.GetUserApi("carol", false);
            // Internal is left out even though carol may view it. The agent and extension match
            // the Sales target.
            Assert.Equal(" IN ('Sales')", Report.GetVisibleQueueForUser(carol));
            Assert.Equal(" IN ('alice')", Report.GetVisibleAgentsForUser(carol, null));
            Assert.Equal(" IN ('201')", Report.GetVisibleExtentionsForUser(carol));
            // erin has no viewing rights, and an IN (NULL) condition matches no row.
            Assert.Equal(" IN (NULL)", Report.GetVisibleQueueForUser(QmeApiFactory.GetUserApi("erin", false)));
            var dave = QmeApiFactory.GetUserApi("dave", false);
            // The permission gives no restriction at all: every clause is the empty string.
            Assert.Equal("", Report.GetVisibleQueueForUser(dave) + Report.GetVisibleAgentsForUser(dave, null) + Report.GetVisibleExtentionsForUser(dave));
        }
    }
}
