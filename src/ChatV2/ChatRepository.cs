/*
 * Implements the chat repository by calling one stored procedure per operation on the chat
 * connection, turning output parameters or result sets into values and model objects. No method
 * here has its own try/catch, and UpdatechatStatus throws ArgumentException for an unknown status
 * before touching the database. Every tag list passes through SplitTags. Chat lookups expect a
 * three-table result that ToChats joins on an internal chat key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ELLERIX.SqlWrapper;
using ELLERIXChat.Classes;
using ELLERIXChat.Contract;
using ELLERIXChat.Model;
using ELLERIXChat.Model.Enums;
using ELLERIXChat.Users;
using GarroNor;

namespace ELLERIXChat.Data
{
    public class ChatRepository : IChatRepository
    {
        /// <summary>
        /// Returns a DataSet whose first table is the team details and whose second is the team
        /// metadata; callers index the tables by that position.
        /// </summary>
        public DataSet GetTeamDetails(int teamId, int userGroupId)
        {
            var sqlLogin = new SqlChatLogin("");
            var ds = new DataSet();
            ds.Tables.Add(sqlLogin.GetTeamDetails(teamId, userGroupId));
            ds.Tables.Add(sqlLogin.GetUserTeamMetaData(teamId));
            return ds;
        }

        /// <summary>
        /// A null destination id is sent as empty and any other is lowercased before matching; the
        /// RETVAL code is returned as is.
        /// </summary>
        public int CheckCustomerInfo(int groupId, int teamId, int channelId, string assetId, string customerId, string destinationId)
        {
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("GROUPID", SqlType.INT, groupId);
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("CHANNELID", SqlType.INT, channelId);
                dbFactory.AddInParam("SOCIALID", SqlType.nVARCHAR, assetId);
                dbFactory.AddInParam("CUSTOMERID", SqlType.nVARCHAR, customerId);
                dbFactory.AddInParam("DESTINATIONID", SqlType.nVARCHAR, (destinationId ?? "").ToLower());
                dbFactory.AddOutParam("RETVAL", SqlType.INT, 4);
                dbFactory.RunProc("SPCHAT_API_V2_CHECK_CUSTINFO");
                return Convert.ToString(dbFactory.GetOutValue("RETVAL")).GetInt();
            }
        }

        /// <summary>
        /// True only when every requested tag appears in the procedure's tag column, compared
        /// without case; an empty or null list gives true because All over no items is true.
        /// Example: "Vip, vip ,,Billing" becomes Vip,Billing, and if only vip comes back, Billing
        /// fails the check.
        /// </summary>
        public bool CheckTeamTags(int teamId, string tagsCsv)
        {
            var tags = SplitTags(tagsCsv);
            DataTable dt;
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("TAGS", SqlType.nVARCHAR, string.Join(",", tags));
                dbFactory.RunProc("SPCHAT_API_V2_CHECK_TEAMTAGS", out dt);
            }
            var known = dt.AsEnumerable().Select(r => r["tag"].ToString().ToLower()).ToList();
            return tags.All(t => known.Contains(t.ToLower()));
        }

        /// <summary>
        /// The chat id string goes into a BIGINT parameter; any RETVAL above 0 counts as success.
        /// </summary>
        public bool AddChatTags(int teamId, string chatId, string tagsCsv)
        {
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("CHATID", SqlType.BIGINT, chatId);
                dbFactory.AddInParam("TAGS", SqlType.nVARCHAR, string.Join(",", SplitTags(tagsCsv)));
                dbFactory.AddOutParam("RETVAL", SqlType.INT, 4);
                dbFactory.RunProc("SPCHAT_API_V2_ADD_CHATTAGS");
                return Convert.ToString(dbFactory.GetOutValue("RETVAL")).GetInt() > 0;
            }
        }

        /// <summary>
        /// Maps a conversation id to the numeric chat id returned in the CHATID output parameter.
        /// </summary>
        public long GetChatIdByConvid(int teamId, string convId)
        {
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("CONVID", SqlType.nVARCHAR, convId);
                dbFactory.AddOutParam("CHATID", SqlType.BIGINT, 20);
                dbFactory.RunProc("SPCHAT_API_V2_GET_CHATID");
                return Convert.ToString(dbFactory.GetOutValue("CHATID")).GetLong();
            }
        }

        /// <summary>
        /// Status text is turned into a ChatStatus number first, 0 when none is given, and an
        /// unmatched name throws before any database call. The procedure reports the chat id,
        /// previous status, previous assignee and removed tags through the ref arguments, which are
        /// overwritten whatever their incoming values.
        /// </summary>
        public int UpdatechatStatus(int teamId, string convId, UpdateChatDetails info, ref long chatId, ref int prevStatus, ref string prevAssigneeUserId, ref string removedTags)
        {
            int status = 0;
            if (!string.IsNullOrEmpty(info.Status))
            {
                status = StatusId(info.Status);
                if (status == 0)
                {
                    throw new ArgumentException("unknown chat status " + info.Status);
                }
            }
            int retVal;
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("CONVID", SqlType.nVARCHAR, convId);
                dbFactory.AddInParam("STATUS", SqlType.INT, status);
                dbFactory.AddInParam("ASSIGNEE", SqlType.nVARCHAR, info.Assignee ?? "");
                dbFactory.AddInParam("ALIASID", SqlType.nVARCHAR, info.AliasId ?? "");
                // Sends null when there are no tags. Otherwise the list is joined and split again
                // so each entry is trimmed, blank entries are dropped and duplicates removed, then
                // rejoined with commas.
                dbFactory.AddInParam("TAGS", SqlType.nVARCHAR, info.Tags != null && info.Tags.Count > 0 ? string.Join(",", SplitTags(string.Join(",", info.Tags))) : null);
                dbFactory.AddInParam("REQTIME", SqlType.DATETIME, CustomTime.Get());
                dbFactory.AddOutParam("RETVAL", SqlType.INT, 4);
                dbFactory.AddOutParam("CHATID", SqlType.BIGINT, 20);
                dbFactory.AddOutParam("PREVSTATUS", SqlType.INT, 4);
                dbFactory.AddOutParam("PREVUSERID", SqlType.nVARCHAR, 20);
                dbFactory.AddOutParam("REMOVEDTAGS", SqlType.nVARCHAR, 2000);
                dbFactory.RunProc("SPCHAT_API_V2_UPDATE_CHAT");
                retVal = Convert.ToString(dbFactory.GetOutValue("RETVAL")).GetInt();
                chatId = Convert.ToString(dbFactory.GetOutValue("CHATID")).GetLong();
                prevStatus = Convert.ToString(dbFactory.GetOutValue("PREVSTATUS")).GetInt();
                prevAssigneeUserId = Convert.ToString(dbFactory.GetOutValue("PREVUSERID"));
                removedTags = Convert.ToString(dbFactory.GetOutValue("REMOVEDTAGS"));
            }
            // Other details are written one key at a time with source CHATAPI against the chat id
            // the procedure returned, and only when the result code is 100.
            if (retVal == 100 && info.Other_details != null)
            {
                var sqlApi = new SqlChatApiActions();
                foreach (KeyValuePair<string, string> detail in info.Other_details)
                {
                    sqlApi.APIInsertUploadUserDetails(teamId, chatId.ToString(), detail.Key, detail.Value, "CHATAPI");
                }
            }
            return retVal;
        }

        public DataTable GetChatInfo(string convId, int teamId, ref int errorType)
        {
            return new SqlChatApiActions().GetChatInfo(convId, teamId, ref errorType);
        }

        /// <summary>
        /// The chat id is passed as CONVID; the result is null when the procedure returns no chat
        /// rows or fewer than three tables.
        /// </summary>
        public ChatDetailed GetChatDetails(int teamId, string chatId)
        {
            DataSet ds;
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("CONVID", SqlType.nVARCHAR, chatId);
                dbFactory.RunProc("SPCHAT_API_V2_GET_CHATDETAILS", out ds, 3);
            }
            return ToChats(ds).FirstOrDefault();
        }

        public ChatList GetChats(int teamId, int pageSize, int page)
        {
            return GetChats(teamId, pageSize, page, null, string.Empty);
        }

        /// <summary>
        /// Each sqlParams key has the form name|number, where the number is a SqlDbType value:
        /// "CREATED|4" (4 is SqlDbType.DateTime) becomes a DATETIME parameter named CREATED, and
        /// any other type becomes nVARCHAR. A key without '|' throws. Pages below 1 are sent as 1.
        /// </summary>
        public ChatList GetChats(int teamId, int pageSize, int page, Dictionary<string, object> sqlParams, string whereClause)
        {
            DataSet ds;
            int totalCount;
            using (var dbFactory = new DBFactory(Constants.DSN_CHAT))
            {
                if (sqlParams != null)
                {
                    foreach (KeyValuePair<string, object> param in sqlParams)
                    {
                        string[] nameAndType = param.Key.Split('|');
                        dbFactory.AddInParam(nameAndType[0], (SqlDbType)nameAndType[1].GetInt() == SqlDbType.DateTime ? SqlType.DATETIME : SqlType.nVARCHAR, param.Value);
                    }
                }
                dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                dbFactory.AddInParam("PAGESIZE", SqlType.INT, pageSize);
                dbFactory.AddInParam("PAGE", SqlType.INT, page < 1 ? 1 : page);
                dbFactory.AddInParam("WHERECLAUSE", SqlType.nTEXT, whereClause ?? string.Empty);
                dbFactory.AddOutParam("TOTALCOUNT", SqlType.INT, 10);
                dbFactory.RunProc("SPCHAT_API_V2_SEARCH_CHATS", out ds, 3);
                totalCount = Convert.ToString(dbFactory.GetOutValue("TOTALCOUNT")).GetInt();
            }
            return new ChatList { Chats = ToChats(ds), TotalCount = totalCount };
        }

        /// <summary>
        /// Table 0 holds the chats, table 1 their tags and table 2 key/value details. Tags and
        /// details are matched to a chat by its chat_pk column, not by the ChatId it reports. A
        /// repeated parmkey for one chat makes ToDictionary throw.
        /// </summary>
        private static List<ChatDetailed> ToChats(DataSet ds)
        {
            var chats = new List<ChatDetailed>();
            if (ds.Tables.Count < 3)
            {
                return chats;
            }
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string chatId = row["chat_pk"].ToString();
                chats.Add(new ChatDetailed
                {
                    ChatId = row["ChatId"].ToString(),
                    Channel = row["Channel"].ToString(),
                    Status = row["Status"].ToString(),
                    AssetId = row["AssetId"].ToString(),
                    DestinationId = row["DestinationId"].ToString(),
                    CustomerId = row["CustomerId"].ToString(),
                    CustomerName = row["CustomerName"].ToString(),
                    Assignee = row["Assignee"].ToString(),
                    Subject = row["Subject"].ToString(),
                    ThreadId = row["ThreadId"].ToString(),
                    AliasId = row["AliasId"].ToString(),
                    CreatedOn = row["CreatedOn"] as DateTime?,
                    UpdatedOn = row["UpdatedOn"] as DateTime?,
                    Tags = ds.Tables[1].AsEnumerable().Where(t => t["chatid"].ToString() == chatId).Select(t => t["tag"].ToString()).ToList(),
                    Other_details = ds.Tables[2].AsEnumerable().Where(d => d["chatid"].ToString() == chatId).ToDictionary(d => d["parmkey"].ToString(), d => d["parmvalue"].ToString())
                });
            }
            return chats;
        }

        /// <summary>
        /// Compares lowercased display names, so "Archived" gives 2; no match yields 0 because
        /// FirstOrDefault on ints returns 0.
        /// </summary>
        private static int StatusId(string status)
        {
            return Enum.GetValues(typeof(ChatStatus)).Cast<ChatStatus>().Where(s => s.GetDisplayName().ToLower() == status.ToLower()).Select(s => (int)s).FirstOrDefault();
        }

        /// <summary>
        /// Splits on commas, trims, drops empty entries and removes duplicates ignoring case,
        /// keeping the first spelling: " a, A ,,b" gives [a, b].
        /// </summary>
        private static List<string> SplitTags(string tagsCsv)
        {
            return (tagsCsv ?? string.Empty).Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
