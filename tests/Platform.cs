using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ApplicationSuite.Core.Logging;
using ApplicationSuite.Data.Database;
using ApplicationSuite.Data.Entities;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using FW.Scheduler.Service;
using Microsoft.Data.Sqlite;
using QME.Data;
using QME.Data.Plugins;
using Xunit;

// The settings IAS_DATABASE and IAS_MAIL_PICKUP are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QME.Data.Plugins.Tests
{
    /// <summary>
    /// Does the platform's part for a test: a database made from stubs/schema.sql, a mail pickup
    /// folder, and the container that SvWindsorInstaller fills.
    /// </summary>
    public sealed class Platform : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("qme-tests").FullName;
        private readonly string _connectionString;

        public Platform()
        {
            _connectionString = "Data Source=" + Path.Combine(_folder, "ias.db");
            Environment.SetEnvironmentVariable("IAS_DATABASE", _connectionString);
            Environment.SetEnvironmentVariable("IAS_MAIL_PICKUP", Directory.CreateDirectory(Path.Combine(_folder, "mail")).FullName);
            Sql(File.ReadAllText("schema.sql"));

            Container = new WindsorContainer();
            Container.Register(Component.For<ISvQueueTargetDao>().ImplementedBy<SvQueueTargetDao>(),
                               Component.For<ISvQueueDistributionListDao>().ImplementedBy<SvQueueDistributionListDao>());
            Container.Install(new SvWindsorInstaller());
        }

        public WindsorContainer Container { get; private set; }

        public DataTable Sql(string sql)
        {
            return new IasDatabase(_connectionString, new SvLog("tests")).ExecuteQuery(sql);
        }

        /// <summary>The scheduler's part: the first task plug-in that accepts the schedule runs it.</summary>
        public bool Run(IasSchedule schedule)
        {
            schedule.Recipients = schedule.Recipients ?? "boss@example.com";
            schedule.Subject = "Report";
            return Container.ResolveAll<ITaskPlugin>().First(p => p.CanExecute(schedule)).Execute(schedule);
        }

        /// <summary>The mails written, with the soft line breaks of their quoted-printable text joined.</summary>
        public string[] Mails()
        {
            return Directory.GetFiles(Path.Combine(_folder, "mail"), "*.eml").Select(f => File.ReadAllText(f).Replace("=\r\n", "")).ToArray();
        }

        /// <summary>The report file's tables: each a name, a header line, rows and a blank line.</summary>
        public static List<KeyValuePair<string, List<Dictionary<string, string>>>> Tables(string reportFile)
        {
            var lines = File.ReadAllLines(reportFile);
            var tables = new List<KeyValuePair<string, List<Dictionary<string, string>>>>();
            for (int i = 0; i < lines.Length; i++)
            {
                var header = lines[i + 1].Split(',');
                var rows = new List<Dictionary<string, string>>();
                tables.Add(new KeyValuePair<string, List<Dictionary<string, string>>>(lines[i], rows));
                for (i += 2; lines[i] != ""; i++) rows.Add(header.Zip(lines[i].Split(',')).ToDictionary(p => p.First, p => p.Second));
            }
            return tables;
        }

        public void Dispose()
        {
            Container.Dispose();
            SqliteConnection.ClearAllPools();
            Directory.Delete(_folder, true);
        }
    }
}
