/*
 * Reads the message catalogue and validates chat channels through stored procedures on DSN_CHAT.
 * GetMessages loads the whole catalogue in one call and caches it either in Redis or in
 * application state, and GetErrorMessage looks up one entry by key and language in that cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using ELLERIX.SqlWrapper;
using ELLERIXChat.Classes;
using GarroNor;
using WebPMS.Config;

namespace ELLERIXChat.SqlWrapper
{
    public static class SqlChatActions
    {
        private const string CacheKey = "WMS_COMMON_MESSAGES";

        public static MessageProp GetErrorMessage(string key, int langCode)
        {
            MessageProp message;
            if (!GetMessages().TryGetValue(key + "|" + langCode, out message))
            {
                // Fallback for unknown keys so responses still carry a status: 500, code -1 and
                // the key as text.
                return new MessageProp { MessageKey = key, MessageCode = -1, HttpStatusCode = 500, Message = key };
            }
            // Returns a copy, so changes made by the caller never reach the cached entry.
            return new MessageProp { MessageKey = message.MessageKey, MessageCode = message.MessageCode, HttpStatusCode = message.HttpStatusCode, Message = message.Message };
        }

        private static Dictionary<string, MessageProp> GetMessages()
        {
            // Only the exact value Y selects Redis; anything else uses application state, and
            // outside a request nothing is cached, so every call reloads.
            bool useRedis = ConfigHandler.GetConfigValue("ENABLE_MEMCACHE") == "Y";
            HttpContext context = HttpContext.Current;
            Dictionary<string, MessageProp> messages = useRedis ? RedisCache.Get<Dictionary<string, MessageProp>>(CacheKey)
                : context != null ? context.Application[CacheKey] as Dictionary<string, MessageProp> : null;
            if (messages != null)
            {
                return messages;
            }
            messages = new Dictionary<string, MessageProp>();
            try
            {
                DataTable dt;
                using (var dbFactory = new DBFactory("DSN_CHAT"))
                {
                    dbFactory.RunProc("SPCHAT_GET_COMMON_MESSAGES", out dt);
                }
                foreach (DataRow row in dt.Rows)
                {
                    // Keys are messagekey|langcode, e.g. GARRONOR_BADREQUEST|1; a repeated pair
                    // keeps the last row.
                    messages[row["messagekey"] + "|" + row["langcode"]] = new MessageProp
                    {
                        MessageKey = row["messagekey"].ToString(),
                        MessageCode = Convert.ToInt32(row["messagecode"]),
                        HttpStatusCode = Convert.ToInt32(row["httpstatuscode"]),
                        Message = row["message"].ToString()
                    };
                }
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                // On failure whatever rows were read are returned uncached, so the next call
                // queries the database again.
                return messages;
            }
            if (useRedis)
            {
                RedisCache.Manage(CacheKey, messages);
            }
            else if (context != null)
            {
                context.Application[CacheKey] = messages;
            }
            return messages;
        }

        public static DataTable ValidateChannel(int teamId, int channelId, string chatId)
        {
            DataTable dt = new DataTable();
            try
            {
                using (var dbFactory = new DBFactory("DSN_CHAT"))
                {
                    dbFactory.AddInParam("TEAMID", SqlType.INT, teamId);
                    dbFactory.AddInParam("CHANNELID", SqlType.INT, channelId);
                    // chatId is passed as text and parsed under BIGINT, so an unparseable id
                    // reaches the procedure as NULL.
                    dbFactory.AddInParam("CHATID", SqlType.BIGINT, chatId);
                    dbFactory.RunProc("SPCHAT_VALIDATE_CHANNEL_V1", out dt);
                }
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                // Errors are logged and rethrown to the caller.
                throw;
            }
            return dt;
        }
    }
}
