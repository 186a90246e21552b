using System;
using System.Data;
using ELLERIX.SqlWrapper;
using WebPMS.Config;

namespace ELLERIXChat.Users
{
    /// <summary>
    /// Reads team data from the DSN_WMS database through stored procedures, opening one connection
    /// per call. workspaceId is only used as the log context.
    /// </summary>
    public class SqlChatLogin
    {
        private string workspaceId = "";

        public SqlChatLogin(string workspaceId)
        {
            this.workspaceId = workspaceId;
        }

        /// <summary>
        /// Both team and user group are passed. APIChatInfo treats an empty result as an unknown
        /// team.
        /// </summary>
        public DataTable GetTeamDetails(int teamId, int userGroupId)
        {
            DataTable dt = new DataTable();
            try
            {
                // The using block disposes the DBFactory even when RunProc throws. The error is
                // logged and rethrown with "throw;", which keeps the original stack trace, so
                // callers see the exception and not an empty table.
                using (var dbFactory = new DBFactory("DSN_WMS"))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                    dbFactory.AddInParam("GROUPID", SqlType.INT, userGroupId);
                    dbFactory.RunProc("SPCHAT_GET_TEAMDETAILS_V1", out dt);
                }
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                throw;
            }
            return dt;
        }

        public DataTable GetUserTeamMetaData(int teamId)
        {
            DataTable dt = new DataTable();
            try
            {
                using (var dbFactory = new DBFactory("DSN_WMS"))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                    dbFactory.RunProc("SPCHAT_GET_TEAM_META_V1", out dt);
                }
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                throw;
            }
            return dt;
        }

        /// <summary>
        /// APIChatInfo filters these rows on ISDEFAULT and SHORTCODE, so the result must carry both
        /// columns.
        /// </summary>
        public DataTable GetTeamShortcodes(int teamId)
        {
            DataTable dt = new DataTable();
            try
            {
                using (var dbFactory = new DBFactory("DSN_WMS"))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                    dbFactory.RunProc("SPCHAT_GET_TEAM_SHORTCODES_V1", out dt);
                }
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                throw;
            }
            return dt;
        }
    }
}
