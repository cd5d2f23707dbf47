// Stands in for the queue engine's data: what a user may see of the queues, and the data access
// objects that the users plug-in writes through. Each reads or writes its own tables of the
// stand-in database (stubs/schema.sql): GlobalPermissions, Queues, QueueHistoryViewers,
// QueueTargets and DistributionListItems.
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using ApplicationSuite.Core.Logging;
using ApplicationSuite.Data.Database;
using ApplicationSuite.Data.Legacy;
using QME.Core.Engine.Queues.Scheduling;

namespace ApplicationSuite.Data
{
    public static class SvBuiltInGlobalPermissions
    {
        public static class QME_IDs
        {
            public const string CanSeeAllReports = "CanSeeAllReports";
        }
    }
}

namespace QME.Core.Engine.Queues.Scheduling
{
    /// <summary>Stored as its number in Queues.Type.</summary>
    public enum SvQueueType
    {
        Application = 1
    }

    /// <summary>Stored as its number in QueueTargets.TargetType.</summary>
    public enum SvTargetType
    {
        Agent = 1
    }

    public class SvQueue
    {
        public string Label { get; set; }

        public SvQueueType Type { get; set; }
    }

    public class SvQueueTarget
    {
        public SvTargetType TargetType { get; set; }

        public string UserName { get; set; }

        public string Extension { get; set; }
    }
}

namespace QME.API
{
    public interface IQmeUserDependentApi
    {
        bool HasGlobalPermission(string permission);

        IEnumerable<SvQueue> GetQueuesWithVisibleHistoryReports();

        /// <summary>The targets of the queues whose history the user may see.</summary>
        IEnumerable<SvQueueTarget> GetQueueTargetsForHistoryReports();
    }

    public static class QmeApiFactory
    {
        /// <summary>
        /// The stand-in reads the database at each call, so it has nothing to cache.
        /// </summary>
        public static IQmeUserDependentApi GetUserApi(string username, bool useCache)
        {
            return new QmeUserDependentApi(username);
        }

        private class QmeUserDependentApi : IQmeUserDependentApi
        {
            private readonly string _username;

            public QmeUserDependentApi(string username)
            {
                _username = username;
            }

            public bool HasGlobalPermission(string permission)
            {
                return Query("SELECT 1 FROM GlobalPermissions WHERE UserName = @UserName AND Permission = @Permission",
                    new SqlParameter("@Permission", permission)).Rows.Count > 0;
            }

            public IEnumerable<SvQueue> GetQueuesWithVisibleHistoryReports()
            {
                return Query("SELECT Queues.Label, Queues.Type FROM Queues " +
                             "INNER JOIN QueueHistoryViewers ON QueueHistoryViewers.QueueLabel = Queues.Label WHERE QueueHistoryViewers.UserName = @UserName")
                    .Rows.Cast<DataRow>()
                    .Select(r => new SvQueue { Label = (string)r["Label"], Type = (SvQueueType)(long)r["Type"] })
                    .ToList();
            }

            public IEnumerable<SvQueueTarget> GetQueueTargetsForHistoryReports()
            {
                return Query("SELECT QueueTargets.TargetType, QueueTargets.UserName, QueueTargets.Extension FROM QueueTargets " +
                             "INNER JOIN QueueHistoryViewers ON QueueHistoryViewers.QueueLabel = QueueTargets.QueueLabel WHERE QueueHistoryViewers.UserName = @UserName")
                    .Rows.Cast<DataRow>()
                    .Select(r => new SvQueueTarget { TargetType = (SvTargetType)(long)r["TargetType"], UserName = r["UserName"] as string, Extension = r["Extension"] as string })
                    .ToList();
            }

            private DataTable Query(string sql, params SqlParameter[] parameters)
            {
                return new LegacyIasDatabaseFactory(new LoggerFactory()).Create().ExecuteQuery(sql,
                    parameters.Concat(new[] { new SqlParameter("@UserName", _username) }).ToArray());
            }
        }
    }
}

namespace QME.Data
{
    public interface ISvQueueTargetDao
    {
        void UpdateUserExtension(string username, string extension);
    }

    public interface ISvQueueDistributionListDao
    {
        void RemoveUserDistributionListItem(string username);
    }

    public class SvQueueTargetDao : ISvQueueTargetDao
    {
        public void UpdateUserExtension(string username, string extension)
        {
            new LegacyIasDatabaseFactory(new LoggerFactory()).Create().ExecuteQuery(
                "UPDATE QueueTargets SET Extension = @Extension WHERE UserName = @UserName",
                new SqlParameter("@Extension", extension), new SqlParameter("@UserName", username));
        }
    }

    public class SvQueueDistributionListDao : ISvQueueDistributionListDao
    {
        public void RemoveUserDistributionListItem(string username)
        {
            new LegacyIasDatabaseFactory(new LoggerFactory()).Create().ExecuteQuery(
                "DELETE FROM DistributionListItems WHERE UserName = @UserName",
                new SqlParameter("@UserName", username));
        }
    }
}
