/*
 * Serves the web chat widget's server-side operations: a domain-checked profile lookup, widget
 * styles with a computed reply-time text, typing and transcript notifications to agents, and chat
 * history and thread lists returned as JSON. Domain checks go through IsValidDomain, which reads a
 * team's allowed domains via GetAllowedDomains and GetWebChatDomainList from a dictionary keyed by
 * lower-cased app id. That dictionary lives either in RedisCache or in ASP.NET Application state,
 * depending on the ENABLE_MEMCACHE setting. RefreshCache rebuilds it from the team list, and the
 * Application-state path calls it lazily when the entry is missing. Methods that use APICommon set
 * the current request's HTTP status code, so they need a live HttpContext.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using ELLERIXChat.Classes;
using WebPMS.Classes;
using WebPMS.Config;
using ELLERIXChat.Model;
using ELLERIXChat.SqlWrapper;
using Newtonsoft.Json;

namespace GarroNor
{
     /// <summary>
     /// API related methodsb implemented
     /// </summary>
   public class APIProfileInfo
    {
       /// <summary>
       /// Read from configuration once per instance and used as the workspace argument of most log
       /// calls.
       /// </summary>
       string workspaceId = ConfigHandler.GetConfigValue("workspace");
       /// <summary>
       /// Every message lookup in this class uses this language code; GetErrorMessage turns a
       /// message key plus this code into the MessageCode, HttpStatusCode and Message that
       /// APICommon writes.
       /// </summary>
       int langCode = (int)eLanguage.ENG;
       /// <summary>
       /// Filled only by SetConfigurations and stays empty until that method succeeds.
       /// </summary>
       string connct_Profileurl = string.Empty;
       string connct_Profilekey = string.Empty;

       /// <summary>
       /// Application-state slot for the domain dictionary; RefreshCache writes it and
       /// GetWebChatDomainList reads it, so both must use this same name.
       /// </summary>
       string key = "apiwebchatdomains";
        /// <summary>
        /// Provides profile information of webchat
        /// </summary>
        /// <param name="chtCust"></param>
        /// <param name="host"></param>
        /// <returns></returns>
       public APIResponse CreateProfile(ChatProfile chtCust,string host)
       {
           // Starts empty; each branch below fills it through APICommon, which also sets the HTTP
           // status of the current response.
           APIResponse apiResp = new APIResponse();
           MessageProp msgProp = null;
          try
           {
               WebPMS.Config.TextLog.Info(workspaceId, "garronor", "host->" + host);        
              // A null profile or an empty host takes the forbidden branch, not the invalid-domain
              // branch.
              if (chtCust != null && !(string.IsNullOrEmpty(host)) ) {
                  // IsValidDomain returns false on any internal exception, so a failed domain
                  // lookup surfaces as an invalid domain rather than as an internal error.
                  bool isValid= IsValidDomain(chtCust.teamappid, host);

             if (!isValid)
             {
                 // Returns early, so no webchat info is read for a host outside the allowed list.
                 msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_DOMAIN", langCode);
                 APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                 return apiResp;
             }

                  SqlChatApiActions apiAction = new SqlChatApiActions();
                  DataTable dt = apiAction.GetWebchatInfo(chtCust.teamappid);
                  // Only the first row is used; zero rows, for example an unknown app id, produce
                  // the forbidden response.
                  if (dt != null && dt.Rows.Count > 0)
                  {
                      ProfileSuccess _objProfile = new ProfileSuccess();
                      // These column names must exist in GetWebchatInfo's result set; a missing
                      // column throws and ends in the internal-error response below.
                      _objProfile.teamid = dt.Rows[0]["teamid"].ToString();
                      _objProfile.teamname = dt.Rows[0]["teamname"].ToString();
                      _objProfile.appid = dt.Rows[0]["appid"].ToString();
                      _objProfile.clientkey = dt.Rows[0]["clientkey"].ToString();
                      _objProfile.oraganization = dt.Rows[0]["oraganization"].ToString();
                      msgProp = SqlChatActions.GetErrorMessage("GARRONOR_PROFILE_SUCCESS", langCode);
                      APICommon.SetSuccess(ref apiResp, msgProp, _objProfile);
                  }
                  else
                  {
                      msgProp = SqlChatActions.GetErrorMessage("GARRONOR_FORBIDDEN", langCode);
                      APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                  }
              }
              else {
                 
                  msgProp = SqlChatActions.GetErrorMessage("GARRONOR_FORBIDDEN", langCode);
                  APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
              }
           }
           catch (Exception ex)
           {
               // Any exception in the try, including one from a message lookup, is logged and
               // turned into the internal-error response.
               WebPMS.Config.TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
               msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
               APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
           }
        
           return apiResp;
       }

       /// <summary>
       /// Retrive Widget Styles
       /// </summary>
       /// <param name="appId"></param>
       /// <returns></returns>
       public string GetWidgetStyles(string appId)
       {
           APIResponse apiResp = new APIResponse();
           SqlChatApiActions apiAction = new SqlChatApiActions();
           string _JSON = string.Empty;

           DataTable dtMedian;
           int medianTime;
           string _waitTime;
           try
           {
               // Table 0 holds the style rows; table 1, when present, holds metaname/metavalue
               // pairs, of which only TYPICALLY_REPLY is read here.
               DataSet ds = apiAction.GetWidgetStyles(appId);
               string typicallyReply = string.Empty;
               if (ds != null && ds.Tables.Count > 0)
               {
                   if (ds.Tables.Count > 1)
                   {
                       DataTable dtTypcall = ds.Tables[1];
                       if (dtTypcall != null && dtTypcall.Rows.Count > 0)
                       {
                           // The metaname match ignores case through ToUpper; if no row matches,
                           // FirstOrDefault yields null, no branch below applies and
                           // typicallyReply stays empty.
                           var typCall = dtTypcall.AsEnumerable().Where(p => p["metaname"].ToString().ToUpper() == "TYPICALLY_REPLY").Select(p => p["metavalue"].ToString()).FirstOrDefault();
                           // Values 1 to 3 select a fixed configured text; value 4 selects a
                           // template whose wait time is filled from the measured median.
                           if (typCall == "1")
                           {
                               typicallyReply = ConfigHandler.GetConfigValue("TYPICALLY_REPLY_1");
                           }
                           else if (typCall == "2")
                           {
                               typicallyReply = ConfigHandler.GetConfigValue("TYPICALLY_REPLY_2");
                           }
                           else if (typCall == "3")
                           {
                               typicallyReply = ConfigHandler.GetConfigValue("TYPICALLY_REPLY_3");
                           }
                           else if (typCall == "4")
                           {
                               typicallyReply = ConfigHandler.GetConfigValue("TYPICALLY_REPLY_4");
                               dtMedian = apiAction.GetAssetMedian(appId);
                               medianTime = 0;
                               if (dtMedian != null && dtMedian.Rows.Count > 0)
                               {
                                   // Takes the first row's mediantime, converted with GetInt.
                                   medianTime = (from DataRow p in dtMedian.AsEnumerable() select p["mediantime"].ToString().GetInt()).FirstOrDefault();
                                   // Only a positive median fills the template; zero, a negative
                                   // value or no median rows fall back to the TYPICALLY_REPLY_5
                                   // text.
                                   if (medianTime != 0 && medianTime > 0)
                                   {
                                       _waitTime = string.Empty;
                                       // Integer division truncates: a median of 150 gives "2
                                       // minutes", 60 gives "1 minutes", and 45 stays as "45
                                       // seconds".
                                       if (medianTime >= 60)
                                       {
                                           _waitTime = string.Format("{0} minutes", medianTime / 60);
                                       }
                                       else
                                       {
                                           _waitTime = string.Format("{0} seconds", medianTime);
                                       }
                                       // The #WAITTIME# placeholder in the configured template
                                       // receives the text built above.
                                       typicallyReply = typicallyReply.Replace("#WAITTIME#", _waitTime);
                                   }
                                   else
                                   {
                                       typicallyReply = ConfigHandler.GetConfigValue("TYPICALLY_REPLY_5");
                                   }
                               }
                               else
                               {
                                   typicallyReply = ConfigHandler.GetConfigValue("TYPICALLY_REPLY_5");
                               }
                           }
                       }
                   }
                   // The style table is read even when table 1 is absent; in that case every row
                   // gets an empty waittime.
                   DataTable dtStyles = ds.Tables[0];
                   if (dtStyles != null)
                   {
                       // The added column becomes part of the serialized JSON, so every style row
                       // carries the same reply text.
                       dtStyles.Columns.Add("waittime");
                       foreach (DataRow dr in dtStyles.Rows)
                       {
                           dr["waittime"] = typicallyReply;
                       }
                       _JSON = JsonConvert.SerializeObject(dtStyles);
                       // The order matters: existing single quotes are escaped first, then double
                       // quotes become single quotes. For example {"a":"it's"} becomes
                       // {'a':'it\'s'}; reversing the steps would also escape the converted
                       // quotes.
                       _JSON = _JSON.Replace("'", "\\'").Replace("\"", "'");
                   }
               }
           } catch (Exception ex)
           {
               // Errors are only logged; the caller receives whatever _JSON holds, normally an
               // empty string.
               TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
             
           }
           finally
           {
               apiAction = null;
           }


           
           return _JSON;
       }


        /// <summary>
        /// Refresh cache data , saved as key value for easy retrieval
        /// Format dictionary<appid,domainslist>
        /// </summary>
        /// <returns></returns>
       internal APIResponse RefreshCache()
       {
           APIResponse apiResponse = new APIResponse();
           MessageProp msgProp = null;
           SqlChatApiActions apiActions = new SqlChatApiActions();
           try
           {
               // Each team row adds one entry of app id to domains, both lower-cased so lookups
               // can ignore case.
               DataTable dtTeams = apiActions.GetWebChatTeamList();
               Dictionary<string, string> dict_WebchatDomains = new Dictionary<string, string>();
               if (dtTeams != null)
               {
                   foreach (DataRow dr in dtTeams.Rows)
                   {
                       try {
                           // A repeated app id after lower-casing makes Add throw; the per-row
                           // catch logs it, keeps the first entry and continues with the remaining
                           // rows.
                           dict_WebchatDomains.Add(dr["appid"].ToString().ToLower(), dr["domains"].ToString().ToLower());
                           TextLog.Info("", "garronor", dr["appid"].ToString() + "|:" + dr["domains"].ToString().ToLower());
                       }
                       catch (Exception ex)
                       {
                           TextLog.Error(workspaceId, "garronor", "adding domainss Message:: appid:" + dr["appid"].ToString() +  " ::: messge:" + ex.Message + "::StackTrace::" + ex.StackTrace);
                       }
                   }
               }

             // GetWebChatDomainList checks the same flag, so the writer and the reader always use
             // the same store.
             if (ConfigHandler.GetConfigValue("ENABLE_MEMCACHE") == "Y")
               {
                   // The cache key must match the one read in GetWebChatDomainList.
                   RedisCache.Manage("WEBCHAT_DOMAINS", dict_WebchatDomains);
               }
               else {
                   // Lock and UnLock serialize this write against other requests; the whole
                   // dictionary is replaced, not merged.
                   HttpContext.Current.Application.Lock();
                   HttpContext.Current.Application[key] = dict_WebchatDomains;
                   HttpContext.Current.Application.UnLock();

               }

               msgProp = SqlChatActions.GetErrorMessage("GARRONOR_REFRESH_SUCCESS", langCode);
               // A null respObj leaves the response body unset; only the code, description and
               // HTTP status are written.
               APICommon.SetSuccess(ref apiResponse, msgProp, null);
               TextLog.Info("", "RefreshCache","count:" + dict_WebchatDomains.Count.ToString());
           } catch (Exception ex) {
               WebPMS.Config.TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
               msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
               APICommon.SetFail(ref apiResponse, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
           }finally
           {
               apiActions = null;
           }

           return apiResponse;
       }


       /// <summary>
       /// Get the value from application keydictionary<appid, domainslis>
       /// </summary>
       /// <returns></returns>
       internal object  GetWebChatDomainList()
       {
         
           try
           {
               // The Redis path does not refresh here; GetAllowedDomains falls back to a direct
               // database read when this yields null or an empty dictionary.
               if (ConfigHandler.GetConfigValue("ENABLE_MEMCACHE") == "Y")
               {
                  return  RedisCache.Get<Dictionary<string, string>>("WEBCHAT_DOMAINS");
               }
               else
               {
                   // Lazy fill: the first read after the entry is cleared calls RefreshCache,
                   // which also sets the current response's status code. CreateProfile later
                   // overwrites that status through its own SetSuccess or SetFail.
                   if (HttpContext.Current.Application[key] == null) {
                       RefreshCache();
                   }
                   return HttpContext.Current.Application[key];
               }
              
           }catch(Exception ex)
           {
               WebPMS.Config.TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
               // Callers treat null as a cache miss.
               return null;
           }
       }




       /// <summary>
       /// Retrieves allowed Domain list from cache.
       /// </summary>
       /// <param name="teamAppid"></param>
       /// <returns></returns>
       internal string GetAllowedDomains(string teamAppid)
       {
           string retval = "";
           try
           {
               Dictionary<string, string> dict_TeamAllowedDomains = new Dictionary<string, string>();
               // If the stored object is not a Dictionary<string, string>, the cast throws; the
               // outer catch then logs it and the method returns an empty string.
               dict_TeamAllowedDomains = (Dictionary<string, string>)GetWebChatDomainList();
               // On a null or empty cache, the dictionary is rebuilt from the database for this
               // call only and is not written back to the cache.
               if (dict_TeamAllowedDomains != null && dict_TeamAllowedDomains.Count > 0)
               {
                   // The key is lower-cased and trimmed to match how the keys were stored.
                   retval = DictionaryHelper.GetValue(dict_TeamAllowedDomains, teamAppid.ToLower().Trim());
               }else
               {
                   SqlChatApiActions apiActions = new SqlChatApiActions();
                  
                   DataTable dtTeams = apiActions.GetWebChatTeamList();
                   Dictionary<string, string> dict_WebchatDomains = new Dictionary<string, string>();
                   if (dtTeams != null)
                   {
                       foreach (DataRow dr in dtTeams.Rows)
                       {
                           try
                           {
                               // Uses the same duplicate handling as RefreshCache: the first row
                               // for an app id wins.
                               dict_WebchatDomains.Add(dr["appid"].ToString().ToLower(), dr["domains"].ToString().ToLower());
                           }
                           catch (Exception ex)
                           {
                               TextLog.Error(workspaceId, "garronor", "adding domainss Message:: appid:" + dr["appid"].ToString() + " ::: messge:" + ex.Message + "::StackTrace::" + ex.StackTrace);
                           }
                       }
                       retval = DictionaryHelper.GetValue(dict_WebchatDomains, teamAppid.ToLower().Trim());
                   }
                  
                   apiActions = null;
               }

           }
           catch (Exception ex)
           {
               WebPMS.Config.TextLog.Error(workspaceId, "garronor", "GetAllowedDomains:>Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
           }
           // The result is lower-cased; it stays empty if an exception occurred or the team list
           // was null.
           return retval.ToLower();
       }

       /// <summary>
       /// validates the domain , accordng to format tomatch
       /// </summary>
       /// <param name="teamAppid"></param>
       /// <param name="host"></param>
       /// <returns></returns>
       internal bool IsValidDomain(string teamAppid, string host)
       {
           bool retVal = false;
           try
           {
               // No allowed domains means the check returns false.
               string allowedDomains = GetAllowedDomains(teamAppid);
               WebPMS.Config.TextLog.Info(workspaceId, "garronor", teamAppid + "|" + allowedDomains + " provided host " + host);
               if (!String.IsNullOrEmpty(allowedDomains))
               {
                   // Each entry is used as stored apart from the wildcard strip below, so a space
                   // after a comma becomes part of the entry and that entry will not match.
                   string[] allowedDoms = allowedDomains.Split(',');
                   foreach (string dom in allowedDoms)
                   {
                       // Example: "*.example.com" becomes "example.com", which matches host
                       // example.com and chat.example.com but not badexample.com, because a suffix
                       // match needs the leading dot. An entry of "*" becomes empty and is skipped
                       // by the length check.
                       string dom1 = dom.TrimStart(new char[] { '*' }).TrimStart(new char[] { '.' }).ToLower();

                       // The host is lower-cased here; the allowed list is already lower-case from
                       // GetAllowedDomains.
                       if (dom1.Length > 0 && (host.ToLower() == dom1 || host.ToLower().EndsWith("." + dom1)))
                       {
                           retVal = true;
                           break;
                       }
                   }

               }
           }
           catch (Exception ex)
           {
               WebPMS.Config.TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
           }
           return retVal;
       }

       /// <summary>
       /// Reads needed configuration and store it in global varibales
       /// </summary>
       /// <param name="groupId"></param>
       /// <returns></returns>
       private bool SetConfigurations(int groupId)
       {
           // Fills connct_Profileurl and connct_Profilekey from the group's metadata. It returns
           // true only when both rows exist. The URL is checked first, so a missing URL returns
           // false before the key is looked at.
           try
           {

               SqlChatApiActions _action = new SqlChatApiActions();
               DataTable dtMetaData = _action.APIGetUserGroupMetaData(groupId);
               if (dtMetaData == null || dtMetaData.Rows.Count == 0)
               {
                   TextLog.Info("", "garronor", "SetConfigurations:Group Configuration not found for groupid " + groupId);
                   return false;
               }
               // DataTable.Select filters on the exact metaname; only the first match is used.
               DataRow[] temprow = dtMetaData.Select("metaname='IMICONNECT_PROFILEURL'");
               if (temprow.Length > 0)
               {
                   connct_Profileurl = temprow[0]["metavalue"].ToString();
               }
               else
               {
                   TextLog.Info(workspaceId, "garronor", "SetConfigurations:connect gateway url not defined");
                   return false;
               }

               temprow = dtMetaData.Select("metaname='IMICONNECT_PROFILEKEY'");
               if (temprow.Length > 0)
               {
                   connct_Profilekey = temprow[0]["metavalue"].ToString();
               }
               else
               {
                   TextLog.Info("", "garronor", "SetConfigurations:profile key not defined");
                   return false;
               }
               return true;
           }
           catch (Exception ex)
           {
               // Any exception gives false, the same result as missing configuration.
               TextLog.Error(workspaceId, "garronor", "groupId::" + groupId + "::Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
               return false;
           }
       }

       public string GetTypingIndicator(string teamAppId, string hostName, string browserfingerPrint, string appid,string threadID, string isTyping)
       {
           APIResponse apiResp = new APIResponse();
           MessageProp msgProp = null;

           try
           {
               // Locates the active chat from the team app id, app id, browser fingerprint and
               // thread id.
               DataTable dt = SqlChatApiActions.GetWCInfo( teamAppId, appid, browserfingerPrint, threadID);

               if (dt != null && dt.Rows.Count > 0)
               {
                   // Sends a "typing" event to the agent side, using the row's group, chat group,
                   // chat and user ids. The payload is "isTyping|fingerprint", for example
                   // "true|abc123".
                   ELLERIXChat.SqlWrapper.ChatBroadcaster.Notify2AgentChatClose(dt.Rows[0]["groupid"].ToString().GetInt(), dt.Rows[0]["chatgrpid"].ToString().GetInt(), dt.Rows[0]["chatid"].ToString(), dt.Rows[0]["userid"].ToString(), "typing",isTyping +"|"+ browserfingerPrint);

                   // These marker strings are what the caller receives; the success path sets no
                   // HTTP status.
                   apiResp.response = "signalR success";
               }
               else
               {
                   apiResp.response = "signalRfail";
               }
               WebPMS.Config.TextLog.Info("", "APIProfileINfo", "Message::GetTypingIndicator apiResp.response::" + apiResp.response);
           }
           catch (Exception ex)
           {
               WebPMS.Config.TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
               msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
               APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
           }
           return apiResp.response.ToString();
       }

       /// <summary>
       /// Generates and send transcript mail from db for authorized appid,reference and email id
       /// </summary>
       /// <param name="teamAppId"></param>
       /// <param name="email"></param>
       /// <param name="transcriptemail"></param>
       /// <param name="threadID"></param>
       /// <param name="aliasfilter"></param>
       /// <returns></returns>
       public string ChatTranscript(string teamAppId,string email, string transcriptemail, string threadID, string aliasfilter)
       {

           APIResponse apiResp = new APIResponse();
           try
           {
               int returnValue = 0;
               SqlChatApiActions apiAction = new SqlChatApiActions();

               // returnValue is set by the database call through ref; agents are notified only
               // when rows come back and it equals 1.
               DataTable dt = apiAction.ChatTranscript(teamAppId, email, transcriptemail, threadID, aliasfilter, ref returnValue);

               if (dt != null && dt.Rows.Count > 0 && returnValue == 1)
               {
                   #region "SEND--NOTIFICATIONS"
                   // Notifies agents of the chat's history entry, using the first row's group,
                   // team, chat and history ids.
                   ELLERIXChat.SqlWrapper.ChatBroadcaster.Notify2Agent(dt.Rows[0]["groupid"].ToString().GetInt(), dt.Rows[0]["teamid"].ToString().GetInt(), dt.Rows[0]["chatid"].ToString(), dt.Rows[0]["historyid"].ToString(), false);
                   #endregion

                   apiResp.response = "1";
               }
               else
               {
                   // Any other outcome returns the database code as text, for example "0", so the
                   // caller tells outcomes apart by this string.
                   apiResp.response = returnValue.ToString();
               }
           }
           catch (Exception ex)
           {
               WebPMS.Config.TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
           }
           return apiResp.response.ToString();
       }

       /// <summary>
       /// API to get all the session history for registered email id
       /// </summary>
       /// <param name="teamAppId"></param>
       /// <param name="appId"></param>
       /// <param name="email"></param>
       /// <param name="browserID"></param>
       /// <param name="thread"></param>
       /// <returns></returns>
       public string GetWCPreviousHistory(string teamAppId, string appId, string email, string browserID, string thread)
       {
         
           APIResponse apiResp = new APIResponse();
           SqlChatApiActions apiAction = new SqlChatApiActions();
           string _JSON = string.Empty;
           try
           {
               // Table 0 holds the history rows; the first row of table 1 supplies the metavalue
               // passed to the date conversion.
               DataSet ds = apiAction.GetWCPreviousHistory(teamAppId, appId,email,browserID,thread);
               if (ds != null && ds.Tables.Count > 0)
               {
                   // A temporary column receives the converted dates, because the original
                   // DATE_CREATE column keeps its own values and type.
                   ds.Tables[0].Columns.Add("FIREDON");
                   ChatGeneral.ConvertDateTimetoUIFormat(ds.Tables[1].Rows[0]["metavalue"].ToString(), ds.Tables[0], "DATE_CREATE", "FIREDON");
                   // The original column is removed before the rename, since a DataTable cannot
                   // hold two columns with the same name. The JSON then keeps the DATE_CREATE key
                   // with the converted values.
                   ds.Tables[0].Columns.Remove("DATE_CREATE"); 
                   ds.Tables[0].Columns["FIREDON"].ColumnName = "DATE_CREATE"; 
                   // Unlike GetWidgetStyles, the JSON keeps its double quotes.
                   _JSON = JsonConvert.SerializeObject(ds.Tables[0]);

               }
             
           }
           catch (Exception ex)
           {
               // Errors are logged and an empty string is returned.
               TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
           }
           finally
           {
               apiAction = null;
           }
           return _JSON;
       }

         /// <summary>
       /// API to Get Chat Threads
       /// </summary>
       /// <param name="teamAppId"></param>
       /// <param name="appId"></param>
       /// <param name="email"></param>
       /// <param name="browserID"></param>
       /// <param name="thread"></param>
       /// <returns></returns>
       public string GetWCChatThreads(string teamAppId, string appId, string email, string browserID, string thread)
        {

            APIResponse apiResp = new APIResponse();
            SqlChatApiActions apiAction = new SqlChatApiActions();
            string _JSON = string.Empty;
            try
            {
                // The thread table is serialized as it comes: an empty table gives "[]" and a null
                // table leaves the empty string.
                DataTable dt = apiAction.GetWebchatChatThreads(teamAppId, appId, email, browserID, thread);
                if (dt != null)
                {
                    _JSON = JsonConvert.SerializeObject(dt);

                }

            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
            finally
            {
                apiAction = null;
            }
            return _JSON;
        }
    }
}
