/*
 * Keeps queue data in step with user changes. When a user is updated with no primary extension,
 * they are removed from queue distribution lists; otherwise their new extension is written into
 * queue targets. Deleting a user also removes them from distribution lists. The two DAOs come in
 * through the constructor, and Dispose only logs.
 */
using System;
using ApplicationSuite.Core.Logging;
using ApplicationSuite.Data.Entities;
using ApplicationSuite.Data.PluginBases;

namespace QME.Data.Plugins
{
    class QmeDataPluginForUsers: SvDataPluginBase<SvFWUser>
    {
        #region Private Variables

        private static readonly SvLog s_log = SvLogManager.GetLogger();
        /// <summary>
        /// Both DAOs are stored as passed in, without a null check, so a null argument only fails
        /// when Update or Delete first uses it.
        /// </summary>
        private ISvQueueDistributionListDao m_QueueDistribList_dao = null;
        private ISvQueueTargetDao m_QueueTarget_dao = null;

        #endregion
        #region Constructor
        public QmeDataPluginForUsers(ISvQueueDistributionListDao queueDistribList_dao, ISvQueueTargetDao queueTarget_dao)
        {
            m_QueueDistribList_dao = queueDistribList_dao;
            m_QueueTarget_dao = queueTarget_dao;

            s_log.TraceCreated(this);
        }
        #endregion
        #region SvDataPluginBase Members

        public override void Update(SvFWUser obj)
        {
            // Only null and "" count as no extension, so a whitespace value such as " " takes the
            // else branch and is written to queue targets.
            if (String.IsNullOrEmpty(obj.user_TelNum))
            {
                s_log.Debug(
                    LogBuilder.StartNew("Update")
                    .KeyValue("Username", obj.username)
                    .KeyValue("New primary extension", "Empty")
                    .End()
                    );
                // No primary extension: remove from queue target distribution lists
                m_QueueDistribList_dao.RemoveUserDistributionListItem(obj.username);
            }
            else
            {
                s_log.Debug(
                    LogBuilder.StartNew("Update")
                    .KeyValue("Username", obj.username)
                    .KeyValue("New primary extension", obj.user_TelNum)
                    .End()
                    );
                // Update user extension in queue targets.
                m_QueueTarget_dao.UpdateUserExtension(obj.username, obj.user_TelNum);
            }
        }

        /// <summary>
        /// Removal is keyed by username alone, and the user's extension is not read.
        /// </summary>
        public override void Delete(SvFWUser obj)
        {
            s_log.Debug(
                LogBuilder.StartNew("Delete")
                .KeyValue("Username", obj.username)
                .End()
                );
            // User deleted: remove from distribution lists
            m_QueueDistribList_dao.RemoveUserDistributionListItem(obj.username);
        }

        public override void Dispose()
        {
            s_log.TraceDisposed(this);
        }

        #endregion
    }
}
