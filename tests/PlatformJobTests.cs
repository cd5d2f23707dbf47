/*
 * Checks, with a fresh Platform per test, that the installer registers the users plug-in and both
 * report tasks, that saving or deleting users edits queue targets and distribution lists, and that
 * both report tasks handle an empty period and a mail that cannot be sent.
 */
using System;
using System.Data;
using System.Linq;
using ApplicationSuite.Data.Entities;
using ApplicationSuite.Data.PluginBases;
using FW.Scheduler.Service;
using Xunit;

namespace QME.Data.Plugins.Tests
{
    public class PlatformJobTests : IDisposable
    {
        private readonly Platform _platform = new Platform();

        public void Dispose()
        {
            _platform.Dispose();
        }

        [Fact]
        public void InstallRegistersTheUsersPluginAndBothReportTasks()
        {
            Assert.Equal("QmeDataPluginForUsers", _platform.Container.Resolve<ISvDataPlugin<SvFWUser>>("DataPluginForUsers_Qme").GetType().Name);
            // Order matters here: Run uses the first plug-in that accepts a schedule, so QmeReport
            // is asked before IvrReport.
            Assert.Equal(new[] { typeof(QmeReport), typeof(IvrReport) }, _platform.Container.ResolveAll<ITaskPlugin>().Select(p => p.GetType()));
        }

        [Fact]
        public void SavedUserGetsTheExtensionOrLeavesTheDistributionListsAsDoesADeletedUser()
        {
            _platform.Sql("INSERT INTO QueueTargets VALUES ('Sales', 1, 'alice', '201'), ('Sales', 1, 'bob', '202');" +
                          "INSERT INTO DistributionListItems VALUES ('alice'), ('bob'), ('carol');");
            var plugin = _platform.Container.Resolve<ISvDataPlugin<SvFWUser>>("DataPluginForUsers_Qme");

            // alice's new number replaces 201. bob's empty number keeps 202 but takes him off the
            // distribution lists, as deleting carol does, so only alice stays listed.
            plugin.Update(new SvFWUser { username = "alice", user_TelNum = "299" });
            plugin.Update(new SvFWUser { username = "bob", user_TelNum = "" });
            plugin.Delete(new SvFWUser { username = "carol" });
            _platform.Container.Release(plugin);

            Assert.Equal("alice 299|bob 202", string.Join("|", _platform.Sql("SELECT UserName || ' ' || Extension FROM QueueTargets ORDER BY UserName").Rows.Cast<DataRow>().Select(r => r[0])));
            Assert.Equal("alice", string.Join("|", _platform.Sql("SELECT UserName FROM DistributionListItems").Rows.Cast<DataRow>().Select(r => r[0])));
        }

        [Theory]
        [InlineData("QMEReport", "QmeCdr")]
        [InlineData("IvrReport", "IvrServiceSummary")]
        public void EmptyReportMailsTheNoRecordsTextAndAnUnsendableMailAnswersFalse(string task, string layout)
        {
            var empty = Schedule(task, layout);
            // No calls are seeded, so the period is empty. The run still succeeds, writes no
            // report file and sends a single mail without an attachment.
            Assert.True(_platform.Run(empty));
            Assert.Null(empty.ReportFile);
            var mail = _platform.Mails().Single();
            Assert.Contains("No records found for the selected filter.", mail);
            Assert.DoesNotContain("attachment", mail);

            var unsendable = Schedule(task, layout);
            // Run only fills in Recipients when it is null, so this address reaches the mailer.
            // The failed send returns false and adds no mail.
            unsendable.Recipients = "not an address";
            Assert.False(_platform.Run(unsendable));
            Assert.Single(_platform.Mails());
        }

        private static IasSchedule Schedule(string task, string layout)
        {
            // The IVR task gets its own schedule subclass, and QMEReport uses the base
            // IasSchedule.
            var schedule = task == "IvrReport" ? new IvrScheduledReport() : new IasSchedule();
            schedule.TaskName = task;
            schedule.Layout = layout;
            schedule.Filter = "PERIOD:Custom|2026-12-01";
            return schedule;
        }
    }
}
