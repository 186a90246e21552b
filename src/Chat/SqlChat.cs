/*
 * Static wrappers that each open a DBFactory on a named connection, add parameters, run one stored
 * procedure and dispose the factory. Each method that runs a procedure catches any exception, logs
 * its message and stack trace, and then returns a fallback (empty case id, null table, state -1)
 * or nothing. As a result, callers cannot tell a database failure from an ordinary result. Event
 * triggers and chat log entries each go through one private writer; the public methods only fix
 * the event name or action and status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ELLERIX.SqlWrapper;
using ELLERIXChat.Classes;
using GarroNor;
using WebPMS.Config;

namespace ELLERIXChat.SqlWrapper
{
    public static class SqlChat
    {
        /// <summary>
        /// Returns the case id the procedure builds for the team and prefix, read from a
        /// 50-character output parameter; if the call throws it stays the empty string.
        /// </summary>
        public static string GetAutoCaseID(int teamId, string prefix)
        {
            string caseId = string.Empty;
            try
            {
                using (var dbFactory = new DBFactory("DSN_CHAT"))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                    dbFactory.AddInParam("PREFIX", SqlType.nVARCHAR, prefix);
                    dbFactory.AddOutParam("CASEID", SqlType.nVARCHAR, 50);
                    dbFactory.RunProc("SPCHAT_GET_AUTOCASEID_V1");
                    caseId = Convert.ToString(dbFactory.GetOutValue("CASEID"));
                }
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
            return caseId;
        }

        /// <summary>
        /// Returns the procedure's result set for the user group, or null when the call throws.
        /// </summary>
        public static DataTable GetCustIdSetting(int userGroupId)
        {
            DataTable dt = null;
            try
            {
                using (var dbFactory = new DBFactory("DSN_WMS"))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, userGroupId);
                    dbFactory.RunProc("SPCHAT_GET_CUSTID_SETTING_V1", out dt);
                }
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
            return dt;
        }

        /// <summary>
        /// Writes the procedure's RETVAL into state; if the call throws, state becomes -1, the same
        /// number as IMIChatState.DB_FAILURE. The incoming value of state is never read.
        /// </summary>
        public static void ValidateTeamChannelCheck(int teamId, int channelId, ref int state)
        {
            try
            {
                using (var dbFactory = new DBFactory("DSN_WMS"))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                    dbFactory.AddInParam("CHANNELID", SqlType.INT, channelId);
                    dbFactory.AddOutParam("RETVAL", SqlType.INT, 4);
                    dbFactory.RunProc("SPCHAT_VALIDATE_TEAMCHANNEL_V1");
                    state = Convert.ToString(dbFactory.GetOutValue("RETVAL")).GetInt();
                }
            }
            catch (Exception ex)
            {
                state = -1;
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
        }
    }

    public class SqlProfileActions
    {
        public SqlProfileActions()
        {
        }

        public SqlProfileActions(string workspaceId)
        {
        }

        /// <summary>
        /// Checks a case id by handing the posted form data to SqlChatApiActions.APICheckCaseID.
        /// </summary>
        public string CheckCaseID(Dictionary<string, string> formPostData)
        {
            return new SqlChatApiActions().APICheckCaseID(formPostData);
        }
    }

    /// <summary>
    /// Each public method fixes the event type name, then calls SaveTrigger with 0 for ids and the
    /// empty string for text that don't apply. Argument order differs: the closed and released
    /// variants take source before teamId, while the created one takes teamId, agent, source.
    /// </summary>
    public static class SqlEventRules
    {
        public static void SaveTriggerOnChatCreated(long chatId, int teamId, string agent, string source)
        {
            SaveTrigger("chat_created", chatId, 0, teamId, string.Empty, agent, source);
        }

        public static void SaveTriggerOnChatClosed(long chatId, string source, int teamId, string by)
        {
            SaveTrigger("chat_closed", chatId, 0, teamId, string.Empty, by, source);
        }

        public static void SaveTriggerOnChatReleased(long chatId, string source, int teamId, string by)
        {
            SaveTrigger("chat_released", chatId, 0, teamId, string.Empty, by, source);
        }

        public static void SaveTriggerOnChatIsReopened(long chatId, int teamId, string source)
        {
            SaveTrigger("chat_reopen", chatId, 0, teamId, string.Empty, string.Empty, source);
        }

        public static void SaveTriggerOnMOContains(long chatId, long historyId, int teamId, string text, string source)
        {
            SaveTrigger("mo_contains", chatId, historyId, teamId, text, string.Empty, source);
        }

        /// <summary>
        /// Unlike mo_contains, this trigger passes chat id 0 and carries only the history id.
        /// </summary>
        public static void SaveTriggerOnMTContains(long historyId, int teamId, string text, string by, string source)
        {
            SaveTrigger("mt_contains", 0, historyId, teamId, text, by, source);
        }

        /// <summary>
        /// Null text, by and source are sent as empty strings, and the request time comes from
        /// CustomTime.Get() at the moment of the call, not from the caller.
        /// </summary>
        private static void SaveTrigger(string eventType, long chatId, long historyId, int teamId, string text, string by, string source)
        {
            try
            {
                using (var dbFactory = new DBFactory("DSN_CHAT"))
                {
                    dbFactory.AddInParam("EVENTTYPE", SqlType.nVARCHAR, eventType);
                    dbFactory.AddInParam("CHATID", SqlType.BIGINT, chatId);
                    dbFactory.AddInParam("HISTORYID", SqlType.BIGINT, historyId);
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                    dbFactory.AddInParam("MSG", SqlType.nTEXT, text ?? string.Empty);
                    dbFactory.AddInParam("UPDATEDBY", SqlType.nVARCHAR, by ?? string.Empty);
                    dbFactory.AddInParam("SOURCE", SqlType.nVARCHAR, source ?? string.Empty);
                    dbFactory.AddInParam("REQTIME", SqlType.DATETIME, CustomTime.Get());
                    dbFactory.RunProc("SPCHAT_SAVE_EVENT_TRIGGER_V1");
                }
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
        }
    }

    /// <summary>
    /// The public methods fix the action name and status number: active 1, archived 2 and closed 4
    /// match ChatStatus, queued sends 3, and tag changes send 0. A transfer sends whatever
    /// newStatus the caller gives. For tag actions the tags text travels in the MSG parameter.
    /// </summary>
    public static class SqlChatLogActions
    {
        public static void ChatActive(int groupId, int teamId, long chatId, string by, string msg, DateTime at)
        {
            SaveLog(groupId, teamId, chatId, "active", by, msg, at, 1);
        }

        public static void ChatQueued(int groupId, int teamId, long chatId, string by, string msg, DateTime at)
        {
            SaveLog(groupId, teamId, chatId, "queued", by, msg, at, 3);
        }

        public static void ChatArchived(int groupId, int teamId, long chatId, string by, string msg, DateTime at)
        {
            SaveLog(groupId, teamId, chatId, "archived", by, msg, at, 2);
        }

        public static void ChatClosed(int groupId, int teamId, long chatId, string by, string msg, DateTime at)
        {
            SaveLog(groupId, teamId, chatId, "closed", by, msg, at, 4);
        }

        public static void ChatTaggedAdded(int groupId, int teamId, long chatId, string by, string tags, DateTime at)
        {
            SaveLog(groupId, teamId, chatId, "tagadded", by, tags, at, 0);
        }

        public static void ChatTaggedRemoved(int groupId, int teamId, long chatId, string by, string tags, DateTime at)
        {
            SaveLog(groupId, teamId, chatId, "tagremoved", by, tags, at, 0);
        }

        public static void ChatTransfered(int groupId, int teamId, long chatId, string by, string msg, DateTime at, int newStatus)
        {
            SaveLog(groupId, teamId, chatId, "transfered", by, msg, at, newStatus);
        }

        /// <summary>
        /// Unlike SaveTrigger, REQTIME is the caller's at value, so an entry carries the time the
        /// caller chose; null by and msg become empty strings.
        /// </summary>
        private static void SaveLog(int groupId, int teamId, long chatId, string action, string by, string msg, DateTime at, int status)
        {
            try
            {
                using (var dbFactory = new DBFactory("DSN_CHAT"))
                {
                    dbFactory.AddInParam("GROUPID", SqlType.INT, groupId);
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                    dbFactory.AddInParam("CHATID", SqlType.BIGINT, chatId);
                    dbFactory.AddInParam("ACTION", SqlType.nVARCHAR, action);
                    dbFactory.AddInParam("ACTIONBY", SqlType.nVARCHAR, by ?? string.Empty);
                    dbFactory.AddInParam("MSG", SqlType.nTEXT, msg ?? string.Empty);
                    dbFactory.AddInParam("STATUS", SqlType.INT, status);
                    dbFactory.AddInParam("REQTIME", SqlType.DATETIME, at);
                    dbFactory.RunProc("SPCHAT_SAVE_CHATLOG_V1");
                }
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
        }
    }
}
