/*
 * Implements a team's chat API: creating chats, appending messages to existing chats, changing
 * chat status and reading conversations back. The older methods fill an APIResponse, and the v2
 * methods return a message key string. SendMessage and CreateChat can find the team from an
 * integration id when no TeamInfo is passed; the other methods read the team from TeamInfo
 * directly. Each operation validates the request against team metadata, the configured per-channel
 * character limits and channel settings before writing anything through the SQL wrapper classes.
 * Message storage for CreateChat, CreateChat_v2 and AppendMessages_V2 goes through SaveMT. When a
 * save fails during chat creation, DeleteChatId removes the half-built chat, so the broadcast,
 * queue or active notice and the created trigger happen only after every initial message has been
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Net;
using ELLERIXChat.Data;
using ELLERIXChat.Classes;
using ELLERIXChat.Model;
using ELLERIXChat.Model.Enums;
using WebPMS.Config;
using WebPMS.Classes;
using ELLERIX.SqlWrapper;
using ELLERIXChat.SqlWrapper;
using ELLERIXChat.Users;

namespace GarroNor
{
    /// <summary>
    /// Each method creates its own SQL helper objects, so calls share nothing but the two fields
    /// below; error texts come from SqlChatActions.GetErrorMessage keyed by the GARRONOR_* names
    /// used throughout.
    /// </summary>
    public class APIChatInfo
    {
        /// <summary>
        /// Language code passed to most error-message lookups; no method here reassigns it, so it
        /// stays English, and a few lookups pass eLanguage.ENG directly instead.
        /// </summary>
        private int langCode = (int)eLanguage.ENG;
        /// <summary>
        /// Workspace id handed to TextLog calls and one SqlProfileActions constructor; nothing here
        /// reassigns it, so it stays the empty string, and several log calls pass an empty literal
        /// instead.
        /// </summary>
        private string workspaceId = "";
        public APIChatInfo()
        {
        }
        /// <summary>
        /// Appends messages to an existing chat identified by chatid, as ChatMO items handed to
        /// sqlChatApi.SendMessage one by one in list order. The team comes from teaminfo or, when
        /// that is null, from msgList.integrationid; the chat is then looked up in that team and
        /// the messages are validated for length and date first. Success is reported only if every
        /// message was accepted; the first refused or failing message stops the loop, and messages
        /// already sent before it are not undone by this method.
        /// </summary>
        public APIResponse SendMessage(string chatid, MOMessageList msgList, TeamInfo teaminfo)
        {

            APIResponse oRes = new APIResponse();
            MessageProp msgProp = new MessageProp();
            SqlChatApiActions sqlChatApi = new SqlChatApiActions();
            // Built with an empty argument and used here only for the team-details check after the
            // team is resolved.
            SqlChatLogin sqlLogin = new SqlChatLogin("");

            int usergroupid = 0;
            int teamid = 0;
            string agentTimeZone = string.Empty;
            try
            {
                #region Team Validations
                DataTable dtTeamMeta = new DataTable();
                // Without a TeamInfo the integration id is the only way to find the team; an empty
                // id and an id with no matching row both end in TEAMINFO_NOTFOUND before the chat
                // is read.
                if (teaminfo == null)
                {
                    if (!string.IsNullOrEmpty(msgList.integrationid))
                    {
                        // Only the first row's TEAMID and USERGROUPID are used if the integration
                        // id matches several rows.
                        DataTable dt = sqlChatApi.APIGetTeamDetails(msgList.integrationid);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            teaminfo = new TeamInfo();
                            teaminfo.teamid = dt.Rows[0]["TEAMID"].ToString().GetInt();
                            teaminfo.usergroupid = dt.Rows[0]["USERGROUPID"].ToString().GetInt();
                        }
                        else
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            return oRes;
                        }
                    }
                    else
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        return oRes;
                    }
                }

                // Whether it was passed in or built from the integration row, the team must also
                // have details for its team and user group pair, otherwise the request stops with
                // TEAMINFO_NOTFOUND.
                if (teaminfo != null)
                {
                    teamid = teaminfo.teamid;
                    usergroupid = teaminfo.usergroupid;
                    dtTeamMeta = sqlLogin.GetTeamDetails(teamid, usergroupid);
                    if (dtTeamMeta == null || dtTeamMeta.Rows.Count == 0)
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        return oRes;
                    }
                }
                else
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    return oRes;
                }
                #endregion



                // GetChatInfo reports why no chat row came back through etype; the else branch at
                // the end maps 1 to CHAT_NOTEXISTS, 2 to TEAMINFO_NOTFOUND, and anything else,
                // including the initial -1, to a logged internal error.
                int etype = -1;
                int iChannel = 0;
                // The lookup is scoped by the resolved team id, and its first row supplies the
                // channel, mobile number, social id, shortcode, service key, subject and filter
                // that each ChatMO below copies.
                DataTable dtChatDetails = sqlChatApi.GetChatInfo(chatid, teaminfo.teamid, ref etype);
                if (dtChatDetails != null && dtChatDetails.Rows.Count > 0)
                {

                    int iState = -1;
                    // The channel id decides the character limit used by ValidateMessage, the
                    // destination address chosen below and whether a subject is read.
                    iChannel = dtChatDetails.Rows[0]["channelid"].ToString().GetInt();
                    // Starting creation time; each message adds one second before use, so three
                    // messages get base+1s, base+2s and base+3s and keep a strict order even when
                    // sent in the same instant.
                    DateTime dtCreated = CustomTime.Set();
                    string subject = "";

                    // ValidateMessage sets iState only when it fails: 1 for a text over the
                    // channel limit and 3 for a date that does not parse, is too old or lies in
                    // the future. An exception inside it returns false with iState still -1, which
                    // lands in the internal-error branch below.
                    if (ValidateMessage(msgList, teamid, iChannel, ref iState))
                    {
                        if (iChannel == (int)eChannel.email)
                        {
                            #region Email Param Assign eg:Subject
                            // Only email chats carry a subject; an exception while reading the
                            // column is swallowed and the subject stays empty.
                            try
                            {
                                subject = dtChatDetails.Rows[0]["subject"].ToString();
                            }
                            catch { }
                            #endregion


                        }
                        // Looked up once per request; every message date in the list is read as a
                        // time in this team's zone and converted to server time before it is
                        // stored as DateArrival.
                        agentTimeZone = GetTimeZonebyTeamid(teamid);

                        bool bMsgProcessed = true;
                        #region Send Message To Chat Processor
                        // The destination address depends on the channel: SMS keeps the chat's
                        // socialid, email uses its shortcode column, generic keeps socialid, and
                        // every other channel sends "0". The email and generic assignments must
                        // come after the non-SMS reset, because they overwrite the "0" it sets.
                        string strSocialId = dtChatDetails.Rows[0]["socialid"].ToString();
                        if (iChannel != (int)eChannel.sms)
                        {
                            strSocialId = "0";
                        }

                        if (iChannel == (int)eChannel.email)
                        {
                            strSocialId = dtChatDetails.Rows[0]["shortcode"].ToString();
                        }

                        if (iChannel == (int)eChannel.generic)
                        {
                            strSocialId = dtChatDetails.Rows[0]["socialid"].ToString();
                        }

                        // Messages go out in the order given; an empty list sends nothing and
                        // still reports success.
                        foreach (MOmessage chatMsg in msgList.message)
                        {
                            try
                            {
                                DateTime messageTimeStamp = Convert.ToDateTime(chatMsg.date);
                                // Converts the date from the team's zone to server time; the date
                                // string already passed DateTime.TryParse inside ValidateMessage.
                                messageTimeStamp = CustomTime.GetServerDateTime(agentTimeZone, messageTimeStamp);
                                dtCreated = dtCreated.AddSeconds(1);



                                // TextMessage first replaces the literal !NEWLINE! marker with a
                                // real line break, then HTML-decodes, and only then turns < and >
                                // into spaces, so an encoded &lt; in the input also ends up as a
                                // space. Each ChatMO gets a fresh GUID as WinTransactionId, and
                                // DateCreated uses the four-decimal seconds format.
                                var chatMO = new ChatMO()
                                {
                                    SourceAddress = dtChatDetails.Rows[0]["mobileno"].ToString(),
                                    TextMessage = WebUtility.HtmlDecode(chatMsg.text.Replace("!NEWLINE!", Environment.NewLine)).Replace(">", " ").Replace("<", " "),
                                    WinTransactionId = System.Guid.NewGuid().ToString(),
                                    DestinationAddress = strSocialId,
                                    DateArrival = messageTimeStamp.ToString(),
                                    DateCreated = dtCreated.ToString("yyyy-MM-dd HH:mm:ss.ffff"),
                                    SocialId = dtChatDetails.Rows[0]["socialid"].ToString(),
                                    Subject = subject,
                                    ServiceKey = dtChatDetails.Rows[0]["servicekey"].ToString(),
                                    ChannelId = iChannel,
                                    Filter = dtChatDetails.Rows[0]["filter"].ToString()
                                };

                                // A false return stops the loop at the first refused message;
                                // messages sent before it stay sent and the response reports
                                // INTERNAL_ERROR.
                                if (!sqlChatApi.SendMessage(chatMO))
                                {
                                    bMsgProcessed = false;
                                    break;
                                }

                            }
                            catch (Exception ex)
                            {
                                // An exception while converting or sending one message is logged
                                // and handled like a refused message, so the remaining messages
                                // are not attempted.
                                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                                bMsgProcessed = false;
                                break;
                            }
                        }
                        #endregion

                        // Success needs every message to have been accepted; any partial failure
                        // logs the chat and team ids and reports INTERNAL_ERROR.
                        if (bMsgProcessed)
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CONV_APPEND_SUCCESS", langCode);
                            APICommon.SetSuccess(ref oRes, msgProp, null);
                        }
                        else
                        {
                            TextLog.Info(workspaceId, "garronor", "SOME MESSAGES FAILED:" + chatid + ":TEAMID:" + teamid);
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        }
                    }
                    else
                    {

                        // For the length failure the message template's $(ChannelCharLimit)
                        // placeholder is filled with the same CHAT_CHAR_LIMIT_<channel> config
                        // value that ValidateMessage compared against, e.g. CHAT_CHAR_LIMIT_5 for
                        // email.
                        if (iState == 1)
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_MSG_LEN_EXCEED", langCode);
                            msgProp.Message = msgProp.Message.Replace("$(ChannelCharLimit)", ConfigHandler.GetConfigValue("CHAT_CHAR_LIMIT_" + iChannel));
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        }
                        else if (iState == 3)
                        {
                            // State 3 is the date failure from ValidateMessage and is reported
                            // with the CHAT_VALID21 message.
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_VALID21", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        }
                        else if (iState == 2)
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_HAS_SPAM", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        }
                        else
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        }
                    }
                }
                else
                {
                    // No chat row came back; etype, set by GetChatInfo through its ref parameter,
                    // tells which error applies.
                    if (etype == 1)
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_NOTEXISTS", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    }
                    else if (etype == 2)
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    }
                    else
                    {
                        // Unexplained lookups are logged with the chat id and team id before the
                        // generic internal error is returned.
                        TextLog.Info(workspaceId, "garronor", "CHAT DETAILS NOT FOUND:" + chatid + ":TEAMID:" + teaminfo.teamid);

                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception not handled inside the message loop is logged with its stack trace
                // and reported through SetFail as INTERNAL_ERROR.
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns in the team checks, and only
                // clears the local references.
                msgProp = null; sqlChatApi = null;
            }
            return oRes;
        }
        /// <summary>
        /// Moves a chat to archived or closed through UpdateChatStatus. On success it updates the
        /// live lists and records the matching trigger and chat log entry. Only the words archived
        /// and closed, in any letter case, are accepted; anything else gives INVALID_STATUS.
        /// teaminfo is read at the very start with no integration-id path, so a null TeamInfo ends
        /// in the exception handler's INTERNAL_ERROR.
        /// </summary>
        public APIResponse UpdateStatus(ChatStatusResponse chatstatus, TeamInfo teaminfo)
        {

            APIResponse oRes = new APIResponse();
            MessageProp msgProp = null;

            try
            {
                // Kept apart from teaminfo because they are passed to every broadcaster and log
                // call after the update.
                int iusergroupid = teaminfo.usergroupid;
                int iteamid = teaminfo.teamid;
                // A null request or an exactly empty chat id is reported as INVALID_STATUS; a null
                // chat id passes this test and is caught by the IsNullOrEmpty check further down,
                // which reports CHAT_NOTEXISTS instead.
                if (chatstatus != null && chatstatus.chatid != "")
                {
                    // The status is compared lower-cased, so Closed and CLOSED both match; a null
                    // status throws and ends in INTERNAL_ERROR.
                    if (chatstatus.status.ToLower() == "archived" || chatstatus.status.ToLower() == "closed")
                    {
                        // Holds the IMIChatStatus value sent to UpdateChatStatus; the archive and
                        // closed branches below each set it.
                        int iStatus = -1;

                        if (chatstatus.status.ToLower() == "archived")
                        {
                            iStatus = (int)IMIChatStatus.CHAT_ARCHIVE;
                        }
                        else if (chatstatus.status.ToLower() == "closed")
                        {
                            iStatus = (int)IMIChatStatus.CHAT_CLOSED;
                        }
                        else
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_STATUS", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            return oRes;
                        }



                        bool bValid = true;


                        if (string.IsNullOrEmpty(chatstatus.chatid))
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_NOTEXISTS", langCode);
                            bValid = false;
                        }

                        // Only the archive and closed values keep bValid true; any other value
                        // picks up the INVALID_STATUS message and skips the update.
                        switch (iStatus)
                        {
                            case (int)IMIChatStatus.CHAT_ARCHIVE:
                                //nothing to do
                                break;
                            case (int)IMIChatStatus.CHAT_CLOSED:
                                //nothing to do
                                break;
                            default:
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_STATUS", langCode);
                                bValid = false;
                                break;
                        }

                        if (bValid)
                        {

                            // UpdateChatStatus reports the outcome through eType: 0 success, 1
                            // already closed, 2 no such chat, 3 same status, 4 team not found, 10
                            // refused by ACD; any other value is logged and reported as
                            // INTERNAL_ERROR.
                            int eType = -1;
                            int curstatus = -1;

                            SqlChatApiActions sqlApi = new SqlChatApiActions();

                            // The returned table's curstatus, chatid and userid columns drive the
                            // live-list removal after a successful update.
                            DataTable dt = sqlApi.UpdateChatStatus(chatstatus.chatid, teaminfo.teamid, iStatus, ref eType);

                            if (eType == 0)
                            {
                                // Success is set before the side effects, so an exception while
                                // updating live lists, triggers or logs is only logged and the
                                // caller still receives success.
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_UPDSTATUS_SUCCESS", langCode);
                                APICommon.SetSuccess(ref oRes, msgProp, chatstatus);
                                #region OnChat Archived or Chat Closed
                                try
                                {
                                    // With no returned row nothing further happens, though the
                                    // status change itself has already been reported as
                                    // successful.
                                    if (dt != null && dt.Rows.Count > 0)
                                    {
                                        curstatus = dt.Rows[0]["curstatus"].ToString().GetInt();
                                        // A chat whose curstatus was active is removed from the
                                        // active list of the agent named by the userid column; one
                                        // that was in the transfer queue is removed from the
                                        // queue. Other states need no live-list change.
                                        if (curstatus == (int)IMIChatStatus.CHAT_ACTIVE)
                                        {
                                            ChatBroadcaster.RemoveFromActive(iusergroupid, iteamid, dt.Rows[0]["chatid"].ToString(), dt.Rows[0]["userid"].ToString().GetInt());
                                        }
                                        if (curstatus == (int)IMIChatStatus.CHAT_TRANSFER)
                                        {
                                            ChatBroadcaster.RemoveFromQ(iusergroupid, iteamid, dt.Rows[0]["chatid"].ToString());
                                        }

                                        // Archiving fires the chat-released trigger and an
                                        // archived log entry; closing fires the chat-closed
                                        // trigger and a closed log entry. Both are attributed to
                                        // ChatAPI and stamped with CustomTime.Get().
                                        if (iStatus == (int)IMIChatStatus.CHAT_ARCHIVE)
                                        {
                                            SqlEventRules.SaveTriggerOnChatReleased(dt.Rows[0]["chatid"].ToString().GetLong(), "api", iteamid, "ChatAPI");
                                            SqlChatLogActions.ChatArchived(iusergroupid, iteamid, dt.Rows[0]["chatid"].ToString().GetLong(), "ChatAPI", string.Empty, CustomTime.Get());
                                        }
                                        else if (iStatus == (int)IMIChatStatus.CHAT_CLOSED)
                                        {
                                            SqlEventRules.SaveTriggerOnChatClosed(dt.Rows[0]["chatid"].ToString().GetLong(), "api", iteamid, "ChatAPI");
                                            SqlChatLogActions.ChatClosed(iusergroupid, iteamid, dt.Rows[0]["chatid"].ToString().GetLong(), "ChatAPI", string.Empty, CustomTime.Get());
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Errors in these follow-up steps do not change the response,
                                    // which already says success.
                                    TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                                }
                                #endregion

                            }
                            else if (eType == 1)
                            {
                                // Each refusal below also clears bValid, though nothing after this
                                // branch reads it again.
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_ALREADY_CLOSED", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                            }
                            else if (eType == 2)
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_NOTEXISTS", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                            }
                            else if (eType == 3)
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_SAME_STATUS", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                            }
                            else if (eType == 4)
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                            }
                            else if (eType == 10)
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_ACD_INVALID_STATUS", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                            }
                            else
                            {
                                // Unknown outcome codes are logged with the chat id, the requested
                                // status text and the team before INTERNAL_ERROR is returned.
                                TextLog.Info("", "garronor", "failed to update:" + chatstatus.chatid + ":status:" + chatstatus.status + ":TEAMID:" + teaminfo.teamid);
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                            }
                        }
                        else
                        {
                            // Reached when the chat id was empty or the status matched no case;
                            // msgProp still holds the message set by the check that failed, the
                            // later one if both failed.
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        }
                    }
                    else
                    {
                        // Any status word other than archived or closed ends here.
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_STATUS", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    }
                                     
                }
                else
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_STATUS", langCode);
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                }
            }
            catch (Exception ex)
            {
                // Includes the case of a null TeamInfo or a null status string.
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
            }

            return oRes;
        }
        /// <summary>
        /// Creates a chat for a customer on one channel, optionally with an assignee, custom tags
        /// and initial messages. The steps run in a fixed order: resolve the team and its metadata,
        /// map the channel name, find the customer identity, check team channel capacity, validate
        /// channel parameters while building channelparams, find the account id, validate number,
        /// email and messages, check or generate the chat id, then insert the profile as active for
        /// an agent or queued. Messages are saved only after the chat exists.
        /// </summary>
        public APIResponse CreateChat(CreateChat createInfo, TeamInfo teaminfo)
        {
            int usergroupid = 0;
            int teamid = 0;

            APIResponse oRes = new APIResponse();
            MessageProp msgProp = new MessageProp();

            SqlChatApiActions sqlApi = new SqlChatApiActions();
            SqlChatLogin sqlLogin = new SqlChatLogin("");
            SqlProfileActions sqlProf = new SqlProfileActions();

            DataTable dtTeamMeta = null;
            DataTable dtMeta = null;
            DataTable dtShortCodes = null;

            try
            {
                string strCustId = string.Empty;
                bool bValid = true;

                #region Team Validations
                // Same team resolution as SendMessage, using createInfo.integrationId when no
                // TeamInfo is passed.
                if (teaminfo == null)
                {
                    if (!string.IsNullOrEmpty(createInfo.integrationId))
                    {
                        DataTable dt = sqlApi.APIGetTeamDetails(createInfo.integrationId);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            teaminfo = new TeamInfo();
                            teaminfo.teamid = dt.Rows[0]["TEAMID"].ToString().GetInt();
                            teaminfo.usergroupid = dt.Rows[0]["USERGROUPID"].ToString().GetInt();
                        }
                        else
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            return oRes;
                        }
                    }
                    else
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        return oRes;
                    }
                }

                if (teaminfo != null)
                {
                    teamid = teaminfo.teamid;
                    usergroupid = teaminfo.usergroupid;
                    // Two metadata reads follow: dtTeamMeta holds the team row, whose
                    // autocaseprefix and SHORTCODE columns are used later, and dtMeta holds
                    // name/value rows searched for the msisdn length limits. Either being empty
                    // ends the request with TEAMINFO_NOTFOUND.
                    dtTeamMeta = sqlLogin.GetTeamDetails(teamid, usergroupid);
                    if (dtTeamMeta == null || dtTeamMeta.Rows.Count == 0)
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        bValid = false;
                        return oRes;
                    }
                    dtMeta = sqlLogin.GetUserTeamMetaData(teamid);
                    if (dtMeta == null || dtMeta.Rows.Count == 0)
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        bValid = false;
                        return oRes;
                    }

                }
                else
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    return oRes;
                }
                #endregion

                // channelparams is the single set of values handed to the SQL calls below, namely
                // the customer lookups, the case id check and the profile insert. filter and
                // aliasfilter start empty so each channel overwrites only what it uses.
                Dictionary<string, string> channelparams = new Dictionary<string, string>();
                channelparams.EditKeyValue("teamid", teamid.ToString());
                channelparams.EditKeyValue("usergroupid", usergroupid.ToString());
                channelparams.EditKeyValue("filter", "");
                channelparams.EditKeyValue("aliasfilter", "");

                #region Channel Validations

                // Starts as SMS; each recognised channel name below assigns its id, and any other
                // name returns INVALID_CHANNEL.
                string strChannelId = "1";

                if (bValid)
                {
                    if (string.IsNullOrEmpty(createInfo.channel))
                    {
                        // An empty channel name must return here, because the customer and
                        // parameter steps below call ToLower on it.
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_CHANNEL", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        bValid = false;
                        return oRes;
                    }

                    // Channel names map to ids ignoring letter case: sms 1, fb 2, livechat 3,
                    // twitter 4, email 5, generic 9. The same ids decide the account-id column and
                    // the number and email checks later.
                    if (createInfo.channel.ToLower() == "sms")
                    {
                        strChannelId = "1";
                    }
                    else if (createInfo.channel.ToLower() == "fb")
                    {
                        strChannelId = "2";
                    }
                    else if (createInfo.channel.ToLower() == "twitter")
                    {
                        strChannelId = "4";
                    }
                    else if (createInfo.channel.ToLower() == "email")
                    {
                        strChannelId = "5";
                    }
                    else if (createInfo.channel.ToLower() == "generic")
                    {
                        strChannelId = "9";
                    }
                    else if (createInfo.channel.ToLower() == "livechat")
                    {
                        strChannelId = "3";
                    }
                    else
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_CHANNEL", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        bValid = false;
                        return oRes;
                    }

                    if (!string.IsNullOrEmpty(strChannelId))
                    {
                        channelparams.EditKeyValue("channelid", strChannelId);
                    }
                    else
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_CHANNEL", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        bValid = false;
                        return oRes;
                    }

                }
                #endregion

                #region Perform Customer Validations
                // With no customerId the customer identity is read from a channel-specific key of
                // createInfo.channelparams: msisdn, psid, twitterid, fromEmailId or userId. Most
                // are lower-cased, but the generic userId keeps its case.
                if (string.IsNullOrEmpty(createInfo.customerId))
                {
                    if (createInfo.channel.ToLower() == "sms")
                    {
                        strCustId = createInfo.channelparams.GetValue("msisdn").ToLower();
                    }
                    else if (createInfo.channel.ToLower() == "fb")
                    {
                        strCustId = createInfo.channelparams.GetValue("psid").ToLower();
                    }
                    else if (createInfo.channel.ToLower() == "twitter")
                    {

                        strCustId = createInfo.channelparams.GetValue("twitterid").ToLower();
                    }
                    else if (createInfo.channel.ToLower() == "email")
                    {
                        strCustId = createInfo.channelparams.GetValue("fromEmailId").ToLower();
                    }
                    else if (createInfo.channel.ToLower() == "generic")
                    {
                        strCustId = createInfo.channelparams.GetValue("userId");
                    }
                    else if (createInfo.channel.ToLower() == "livechat")
                    {
                        // For livechat a userId containing a slash keeps only the part after the
                        // first slash, lower-cased, so app/Visitor42 gives visitor42; a value
                        // without a slash is used whole, lower-cased.
                        var custval = createInfo.channelparams.GetValue("userId");
                        var custValarr = custval.Split('/');
                        if (custValarr.Length > 1)
                        {
                            strCustId = custValarr[1].ToLower();
                        }else
                        {
                            strCustId = createInfo.channelparams.GetValue("userId").ToLower();
                        }
 
                    }

                    // A customer identity is required on this path; an empty one ends the request
                    // with CUSTID_NOTFOUND.
                    if (string.IsNullOrEmpty(strCustId))
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CUSTID_NOTFOUND", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        bValid = false;
                        return oRes;
                    }

                    // Trimmed after the emptiness check, and this trimmed value is later used as
                    // the account id and channel identity.
                    strCustId = strCustId.Trim();

                    bValid = true;
                }
                else
                {
                    // With an explicit customerId the id is checked against the user group's
                    // customer id rules. Any returned text means it broke a rule, and the response
                    // reports INVALID_TEAM_CHANNEL rather than that text. strCustId stays empty on
                    // this path, which later makes the customer be looked up by customerid.
                    string strTemp = ValidateCustomerId(createInfo.customerId, teamid, usergroupid);
                    if (strTemp != string.Empty)
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_TEAM_CHANNEL", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        bValid = false;
                        return oRes;
                    }
                }

                #endregion

                #region Validate Team Channel Count
                // The team's capacity check for this channel; a state of -1 or 0 ends the request,
                // reported here as TEAMINFO_NOTFOUND.
                string iState = ValidateTeamChannelCheck(teamid, strChannelId.GetInt());
                if (iState == "-1" || iState == "0")
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    bValid = false;
                    return oRes;
                }
                #endregion

                #region Channel Param Validation

                string strSocialId = string.Empty;

                // bValid is still true here, because every earlier failure returned at once; from
                // the twitter, email and livechat branches on, a failure may clear it without
                // returning, and the later steps then skip.
                if (bValid)
                {
                    if (createInfo.channel.ToLower() == "sms")
                    {
                        // For SMS the sending shortcode comes from the request or from the team
                        // default. With no shortcode key, the team needs at least one shortcode
                        // row and one marked ISDEFAULT = 1. With the key, the value must be
                        // non-empty, numeric and one of the team's shortcodes.
                        dtShortCodes = sqlLogin.GetTeamShortcodes(teamid);

                        if (!createInfo.channelparams.ContainsKey("shortcode"))
                        {
                            if (dtShortCodes.Rows.Count == 0)
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_SHORTCODE_NOTAVAILABLE", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                return oRes;
                            }
                            else if (dtShortCodes.Rows.Count > 0)
                            {
                                // The first row marked ISDEFAULT = 1 is used if several are
                                // marked.
                                DataRow[] row = dtShortCodes.Select("ISDEFAULT = 1");
                                if (row.Length > 0)
                                {
                                    strSocialId = row[0]["SHORTCODE"].ToString();
                                }
                                else
                                {
                                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_SHORTCODE_NO_DEFAULT", langCode);
                                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                    return oRes;
                                }
                            }
                            else
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_SHORTCODE_NOTAVAILABLE", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                return oRes;
                            }
                        }
                        else
                        {
                            if (createInfo.channelparams.ContainsKey("shortcode"))
                            {
                                // A present but empty shortcode gets its own SHORTCODE_EMPTY error
                                // rather than falling back to the default.
                                if (createInfo.channelparams.GetValue("shortcode").Length == 0)
                                {
                                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_SHORTCODE_EMPTY", langCode);
                                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                    return oRes;
                                }

                                string shortcode = createInfo.channelparams.GetValue("shortcode");
                                // Only a value that passes IsNumeric is placed into the Select
                                // filter text, and it must match one of the team's SHORTCODE rows.
                                if (shortcode.IsNumeric())
                                {
                                    DataRow[] row = dtShortCodes.Select("SHORTCODE = '" + shortcode + "'");
                                    if (row.Length > 0)
                                    {
                                        strSocialId = shortcode;
                                    }
                                    else
                                    {
                                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_SHORTCODE_NOTAVAILABLE", langCode);
                                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                        return oRes;
                                    }
                                }
                                else
                                {
                                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_SHORTCODE_NUMERIC", langCode);
                                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                    return oRes;
                                }
                            }
                        }

                        // socialid becomes the chosen shortcode and mobileno the trimmed msisdn
                        // from the request.
                        channelparams.EditKeyValue("socialid", strSocialId.Trim());
                        channelparams.EditKeyValue("mobileno", createInfo.channelparams.GetValue("msisdn").Trim());
                    }
                    else if (createInfo.channel.ToLower() == "fb")
                    {
                        // The fb channel needs fbPageId. A missing name becomes UNKNOWN, written
                        // back into createInfo.channelparams too, so only the page id can fail the
                        // check below.
                        int iFBId = 0; string accountId = string.Empty; string strName = "";
                        string fbPageId = createInfo.channelparams.GetValue("fbPageId");
                        strName = createInfo.channelparams.GetValue("name");
                        if (string.IsNullOrEmpty(strName))
                        {
                            strName = "UNKNOWN";
                            createInfo.channelparams.EditKeyValue("name", strName);
                        }

                        if (!string.IsNullOrEmpty(fbPageId) && !string.IsNullOrEmpty(strName))
                        {
                            // APICheckChannelId must recognise the page for this team and
                            // customer; the error id ends the request with FBPAGE_NOTFOUND after
                            // logging the page and team.
                            sqlApi.APICheckChannelId(usergroupid, teamid, fbPageId, "fb", strCustId, strName, ref iFBId, ref accountId);

                            if (iFBId == (int)IMIChannelId.ERROR)
                            {
                                TextLog.Info("", "garronor", "fb page not found:" + fbPageId + "for team:" + teamid);

                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_FBPAGE_NOTFOUND", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                                return oRes;
                            }

                            if (bValid)
                            {
                                // The customer name is stored both as customername and as
                                // facebookid, and profilePic, locale and gender are copied as
                                // given.
                                channelparams.EditKeyValue("socialid", fbPageId.Trim());
                                channelparams.EditKeyValue("customername", strName.Trim());
                                channelparams.EditKeyValue("facebookid", strName.Trim());
                                channelparams.EditKeyValue("profilepic", createInfo.channelparams.GetValue("profilePic"));
                                channelparams.EditKeyValue("locale", createInfo.channelparams.GetValue("locale"));
                                channelparams.EditKeyValue("gender", createInfo.channelparams.GetValue("gender"));
                            }
                        }
                        else
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHNL_PARAM_MISMATCH", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            bValid = false;
                            return oRes;
                        }
                    }
                    else if (createInfo.channel.ToLower() == "twitter")
                    {
                        // The twitter channel needs sender_handle and a customer identity. When
                        // APICheckChannelId returns the error id, bValid turns false without
                        // returning, so every later block is skipped and the response keeps
                        // TWTRINFO_NOTFOUND.
                        int iTwtId = 0; string accountId = string.Empty;
                        new SqlProfileActions(workspaceId);
                        string srcpage = createInfo.channelparams.GetValue("sender_handle");
                        string custpage = createInfo.channelparams.GetValue("customer_handle");

                        if (!string.IsNullOrEmpty(srcpage) && !string.IsNullOrEmpty(strCustId))
                        {
                            //do check twitter id exists
                            sqlApi.APICheckChannelId(usergroupid, teamid, srcpage, "twitter", strCustId, "", ref iTwtId, ref accountId);

                            if (iTwtId == (int)IMIChannelId.ERROR)
                            {
                                TextLog.Info("", "garronor", "twitter page not found:" + srcpage + "for team:" + teamid);

                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TWTRINFO_NOTFOUND", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                            }

                            if (bValid)
                            {
                                // The customer identity becomes twitterid, the sender handle
                                // becomes socialid, and customer_handle becomes accountname;
                                // twitter_name becomes the customer name only when it is non-empty
                                // after trimming.
                                channelparams.EditKeyValue("twitterid", strCustId.Trim());
                                channelparams.EditKeyValue("socialid", srcpage.Trim());
                                channelparams.EditKeyValue("accountname", custpage.Trim());
                                if (!string.IsNullOrEmpty(createInfo.channelparams.GetValue("twitter_name").Trim()))
                                {
                                    channelparams.EditKeyValue("customername", createInfo.channelparams.GetValue("twitter_name").Trim());
                                }
                            }
                        }
                        else
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHNL_PARAM_MISMATCH", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            bValid = false;
                            return oRes;
                        }
                    }
                    else if (createInfo.channel.ToLower() == "email")
                    {
                        // Email needs senderEmailId and subject. The account id returned by
                        // APICheckChannelId becomes socialid, the subject becomes the filter, and
                        // the customer address becomes emailid.
                        int iEmailId = 0; string accountId = string.Empty;
                        string srcpage = createInfo.channelparams.GetValue("senderEmailId");
                        string Subject = createInfo.channelparams.GetValue("subject");

                        if (!string.IsNullOrEmpty(srcpage) && !string.IsNullOrEmpty(Subject))
                        {
                            //do check EMAILid exists
                            sqlApi.APICheckChannelId(usergroupid, teamid, srcpage, "email", strCustId, "", ref iEmailId, ref accountId);
                            if (iEmailId == (int)IMIChannelId.ERROR)
                            {
                                TextLog.Info("", "garronor", "EMAIL page not found:" + srcpage + "for team:" + teamid);

                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_EMAILINFO_NOTFOUND", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                                return oRes;
                            }

                            if (bValid)
                            {
                                channelparams.EditKeyValue("socialid", accountId.Trim());
                                channelparams.EditKeyValue("filter", Subject.Trim());
                                channelparams.EditKeyValue("emailid", strCustId.Trim());
                            }
                        }
                        else
                        {
                            // A missing sender or subject clears bValid without returning, so
                            // later blocks skip and the mismatch message is returned.
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHNL_PARAM_MISMATCH", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            bValid = false;
                        }
                    }
                    else if (createInfo.channel.ToLower() == "generic")
                    {
                        // Generic needs serviceKey and userId. The service key is both serviceKey
                        // and socialid, userId is both userId and genericid, and customername
                        // joins firstName and lastName with a space.
                        int iGenericId = 0; string accountId = string.Empty;
                        string srvKey = createInfo.channelparams.GetValue("serviceKey");
                        string Id = createInfo.channelparams.GetValue("userId");
                        if (!string.IsNullOrEmpty(srvKey) && !string.IsNullOrEmpty(Id))
                        {

                            sqlApi.APICheckChannelId(usergroupid, teamid, srvKey, "generic", strCustId, "", ref iGenericId, ref accountId);

                            if (iGenericId == (int)IMIChannelId.ERROR)
                            {
                                TextLog.Info("", "garronor", "generic details not found:" + strCustId + "for team:" + teamid);

                                // A service key the team does not know is reported as
                                // TEAMINFO_NOTFOUND after logging the customer and team.
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_TEAMINFO_NOTFOUND", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                                return oRes;
                            }

                            if (bValid)
                            {
                                channelparams.EditKeyValue("serviceKey", srvKey.Trim());
                                channelparams.EditKeyValue("userId", Id.Trim());
                                channelparams.EditKeyValue("socialid", srvKey.Trim());
                                channelparams.EditKeyValue("customername", createInfo.channelparams.GetValue("firstName") + " " + createInfo.channelparams.GetValue("lastName"));
                                channelparams.EditKeyValue("genericid", Id.Trim());
                                channelparams.EditKeyValue("profilepic", createInfo.channelparams.GetValue("profilePic"));
                                channelparams.EditKeyValue("locale", createInfo.channelparams.GetValue("locale"));
                                channelparams.EditKeyValue("gender", createInfo.channelparams.GetValue("gender"));
                            }
                        }
                        else
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHNL_PARAM_MISMATCH", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            bValid = false;
                            return oRes;
                        }
                    }
                    else if (createInfo.channel.ToLower() == "livechat")
                    {
                        // Livechat needs appid, which becomes socialid; thread_id becomes the
                        // filter and thread_title the thread name.
                        int iChatId = 0; string accountId = string.Empty;
                        string appid = createInfo.channelparams.GetValue("appid");

                        if (!string.IsNullOrEmpty(appid))
                        {

                            sqlApi.APICheckChannelId(usergroupid, teamid, appid, "livechat", strCustId, "", ref iChatId, ref accountId);

                            if (iChatId == (int)IMIChannelId.ERROR)
                            {
                                TextLog.Info("", "garronor", "App  not found:" + appid + "for team:" + teamid);

                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_WEBCHATINFO_NOTFOUND", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                                return oRes;
                            }

                            if (bValid)
                            {
                                channelparams.EditKeyValue("socialid", appid.Trim());
                                channelparams.EditKeyValue("filter", createInfo.channelparams.GetValue("thread_id").Trim());
                                channelparams.EditKeyValue("threadname", createInfo.channelparams.GetValue("thread_title").Trim());
                            }
                        }
                        else
                        {
                            // As with email, a missing appid clears bValid without returning.
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHNL_PARAM_MISMATCH", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            bValid = false;
                        }
                    }
                }
                #endregion

                // dtCustDetails is filled only on the customerId path; custexists marks the other
                // path, where the channel identity itself serves as the account id.
                DataTable dtCustDetails = null;
                bool custexists = false;

                #region Get CustomerInfo. If customer is not there in MAP then CheckAndInsert scenario


                if (bValid)
                {
                    // An empty strCustId means the customerId path was taken. The customer record
                    // is then fetched with customerid added to channelparams, and it must exist.
                    if (string.IsNullOrEmpty(strCustId))
                    {
                        if (!string.IsNullOrEmpty(createInfo.customerId))
                        { 

                        channelparams.EditKeyValue("customerid", createInfo.customerId);

                        dtCustDetails = sqlApi.GetCustomerInfo(channelparams);
                        if (dtCustDetails == null || dtCustDetails.Rows.Count == 0)
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CUSTID_NOTFOUND", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            bValid = false;
                            return oRes;
                        }
                        }
                    }
                    else
                    {
                        // A channel identity was found, so no customer record is read and
                        // strCustId becomes the account id below.
                        custexists = true;
                    }
                }
                #endregion

                string strAccountId = string.Empty;

                #region Get the ChannelId For MAP Storing Purpose for the Profiles
                if (bValid)
                {
                    // For a customer fetched by id, the account id is the channel's column of its
                    // row, e.g. channel 5 reads emailid and channel 9 genericid; an empty value
                    // ends the request with CUSTID_NOTFOUND.
                    if (!custexists)
                    {
                        if (strChannelId == "1")
                        {
                            strAccountId = dtCustDetails.Rows[0]["mobileno"].ToString().Trim();
                        }
                        else if (strChannelId == "2")
                        {
                            strAccountId = dtCustDetails.Rows[0]["facebookid"].ToString().Trim();
                        }
                        else if (strChannelId == "4")
                        {
                            strAccountId = dtCustDetails.Rows[0]["twitterid"].ToString().Trim();
                        }
                        else if (strChannelId == "5")
                        {
                            strAccountId = dtCustDetails.Rows[0]["emailid"].ToString().Trim();
                        }
                        else if (strChannelId == "6")
                        {
                            strAccountId = dtCustDetails.Rows[0]["wechatid"].ToString().Trim();
                        }
                        else if (strChannelId == "7")
                        {
                            strAccountId = dtCustDetails.Rows[0]["whatsappid"].ToString().Trim();
                        }
                        else if (strChannelId == "8")
                        {
                            strAccountId = dtCustDetails.Rows[0]["skypeid"].ToString().Trim();
                        }
                        else if (strChannelId == "9")
                        {
                            strAccountId = dtCustDetails.Rows[0]["genericid"].ToString().Trim();
                        }
                        else if (strChannelId == "3")
                        {
                            strAccountId = dtCustDetails.Rows[0]["webchatid"].ToString().Trim();
                        }

                        if (string.IsNullOrEmpty(strAccountId))
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CUSTID_NOTFOUND", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            bValid = false;
                            return oRes;
                        }
                    }
                    else
                    {
                        strAccountId = strCustId;
                    }
                }
                #endregion

                #region Validate Mobile No 
                if (bValid)
                {

                    // SMS account ids must be all digits, with a length between the team's
                    // msisdn_min_length and msisdn_max_length metadata, or 9 and 15 when a row is
                    // missing or reads as zero. With those defaults a 10-digit number passes and
                    // an 8-digit one fails.
                    if (strChannelId == "1")
                    {
                        int MoBMinLen = 9; int MoBMaxLen = 15;

                        if ((dtMeta != null) && (dtMeta.Rows.Count > 0))
                        {
                            DataRow[] row = dtMeta.Select("metaname='msisdn_min_length'");
                            if (row.Length > 0)
                            {
                                MoBMinLen = row[0]["metavalue"].ToString().GetInt();
                                if (MoBMinLen == 0)
                                {
                                    MoBMinLen = 9;
                                }
                            }
                            row = dtMeta.Select("metaname='msisdn_max_length'");
                            if (row.Length > 0)
                            {
                                MoBMaxLen = row[0]["metavalue"].ToString().GetInt();
                                if (MoBMaxLen == 0)
                                {
                                    MoBMaxLen = 15;
                                }
                            }
                        }

                        if (Tools.IsNumeric(strAccountId))
                        {
                            if ((strAccountId.Length < MoBMinLen) || (strAccountId.Length > MoBMaxLen))
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_MOBNO", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                                return oRes;
                            }
                        }
                        else
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_MOBNO", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            bValid = false;
                            return oRes;
                        }
                    } 

                    // Email account ids must pass Tools.IsValidEmail; an empty one is not checked
                    // here.
                    if (strChannelId == "5")
                    {
                        if (!string.IsNullOrEmpty(strAccountId))
                        {
                            if (!Tools.IsValidEmail(strAccountId))
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_EMAIL", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                                return oRes;
                            }
                        }
                    }

                    // Initial messages are checked with the MOMTmessage validator: state 1 is a
                    // length or empty-attachment failure, 3 a bad date, and anything else,
                    // including -1 after an exception, is reported as HAS_SPAM.
                    if (createInfo.message != null)
                    {
                        int iMsgState = -1;
                        if (!ValidateMOMTMessage(createInfo.message, teamid, strChannelId.GetInt(), ref iMsgState))
                        {
                            if (iMsgState == 1)
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_MSG_LEN_EXCEED", langCode);
                                // The limit placeholder is filled from the same
                                // CHAT_CHAR_LIMIT_<channel> key the validator read.
                                msgProp.Message = msgProp.Message.Replace("$(ChannelCharLimit)", ConfigHandler.GetConfigValue("CHAT_CHAR_LIMIT_" + strChannelId));
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                                return oRes;
                            }
                            else if (iMsgState == 3)
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_MSG_INVALID_DATE", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                                return oRes;
                            }
                            else
                            {
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_HAS_SPAM", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                bValid = false;
                                return oRes;
                            }
                        }
                    }

                }
                #endregion

                #region Perform Chat Duplicate Check
                if (bValid)
                {
                    // A caller-supplied chat id is trimmed, limited to 50 characters, and must
                    // pass CheckCaseID; only its result "100" lets creation continue.
                    if (!string.IsNullOrEmpty(createInfo.chatid))
                    {
                        createInfo.chatid = createInfo.chatid.Trim();
                        if (createInfo.chatid.Length > 50)
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHATID_LENGTH_BADREQUEST", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            bValid = false;
                            return oRes;
                        }

                        channelparams.EditKeyValue("caseid", createInfo.chatid);
                        SqlProfileActions profAction = new SqlProfileActions("");
                        string tempResp = profAction.CheckCaseID(channelparams);
                        if (tempResp != "100")
                        {
                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_USED", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            bValid = false;
                            return oRes;
                        }
                    }
                }
                #endregion

                #region perform Customers Case Duplicate Check and eliminate  Profile Duplicate Check
                if (bValid)
                {
                    // Without a chat id one is generated by SqlChat.GetAutoCaseID from the team's
                    // autocaseprefix, upper-cased; the prefix falls back to CS when the column is
                    // empty or reading it throws.
                    if (string.IsNullOrEmpty(createInfo.chatid))
                    {
                        string autoCasePrefix = "CS";
                        try
                        {
                            string tempPrefix = dtTeamMeta.Rows[0]["autocaseprefix"].ToString();
                            autoCasePrefix = !string.IsNullOrEmpty(tempPrefix) ? tempPrefix : "CS";
                        }
                        catch { }

                        createInfo.chatid = SqlChat.GetAutoCaseID(teamid, autoCasePrefix.ToUpper());
                        channelparams.EditKeyValue("caseid", createInfo.chatid);
                    }
                }
                #endregion

                string tempResMob = string.Empty;

                #region Assign AccountId in chatparams
                // From here both customer paths meet: channelparams gets the account id, and
                // customerid if the customerId path has not already set it.
                if (bValid)
                {
                    channelparams.EditKeyValue("accountid", strAccountId);

                    if (string.IsNullOrEmpty(channelparams.GetValue("customerid")))
                    {
                        // For a channel identity, customerid comes from CheckGetCustomerInfo's row
                        // when it carries one; otherwise the account id itself is used, so a
                        // customer with no stored id is keyed by the channel identity.
                        DataTable dtCustDetails2 = sqlApi.CheckGetCustomerInfo(channelparams);
                        if (dtCustDetails2 != null && dtCustDetails2.Rows.Count > 0)
                        {
                            if (string.IsNullOrEmpty(dtCustDetails2.Rows[0]["customerid"].ToString()))
                            {
                                channelparams.EditKeyValue("customerid", channelparams.GetValue("accountid"));
                            }
                            else
                            {
                                channelparams.EditKeyValue("customerid", dtCustDetails2.Rows[0]["customerid"].ToString());
                            }
                        }
                        else
                        {
                            channelparams.EditKeyValue("customerid", channelparams.GetValue("accountid"));
                        }
                    }

                    #region Temporary Check for PSTN
                    // Uses Dictionary.Add, which throws on an existing key; no earlier step in
                    // this method sets createdby.
                    channelparams.Add("createdby", "CHATAPI");
                    #endregion

                    // caseResp starts as "0" so that, if neither insert path runs or the insert
                    // creates nothing, the tempResMob branches below decide the response.
                    string caseResp = "0";
                    string caseDesc = string.Empty;
                    string assigneename = string.Empty;
                    string assigneId = string.Empty;
                    bool isAssigneeValid = false;

                    #region Assignee Validation
                    // The assignee is optional; when given it must exist in the user group, and
                    // APICheckAssigneeExists returns its name for the role check and its id for
                    // the active-list broadcast.
                    if (!string.IsNullOrEmpty(createInfo.assignee))
                    {
                        isAssigneeValid = sqlApi.APICheckAssigneeExists(usergroupid, createInfo.assignee, ref assigneename, ref assigneId);
                        if (!isAssigneeValid)
                        {
                            TextLog.Info("", "garronor", "Asignee (" + createInfo.assignee + ") is not exists");

                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_ASSIGNEE_NOT_EXISTS", langCode);
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            return oRes;
                        }
                    }
                    #endregion

                    #region Assign to Agent Creation
                    // A positive CheckAssigneeRole result creates the chat as active under the
                    // assignee's name. Otherwise ishaschatRole "-1" means the agent is not
                    // accepting chats, and any other value means no fitting role; both return
                    // without creating anything.
                    if (isAssigneeValid)
                    {
                        string ishaschatRole = "-10";
                        int assignerole = sqlApi.CheckAssigneeRole(usergroupid, teamid, assigneename, ref ishaschatRole);
                        if (assignerole > 0)
                        {
                            tempResMob = sqlApi.APIInsertCustomerProfile(channelparams, assigneename, (int)IMIChatStatus.CHAT_ACTIVE, out caseResp, out caseDesc);
                        }
                        else
                        {
                            if (ishaschatRole == "-1")
                            {
                                TextLog.Info("", "garronor", "Asignee (" + createInfo.assignee + ") is not accepting chats");

                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_ASSIGNEE_NOT_ACCEPTCHATS", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);

                            }
                            else
                            {
                                TextLog.Info("", "garronor", "Asignee (" + createInfo.assignee + ") is not exists");
                                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_ASSIGNEE_ROLENOT_EXISTS", langCode);
                                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                            }
                            return oRes;
                        }
                    }
                    #endregion

                    #region Assign to Queue
                    else
                    {
                        // Without an assignee the chat is created in the transfer state under the
                        // name New Conversation, i.e. queued.
                        tempResMob = sqlApi.APIInsertCustomerProfile(channelparams, "New Conversation", (int)IMIChatStatus.CHAT_TRANSFER, out caseResp, out caseDesc);
                    }
                    #endregion

                    #region Final Response
                    // caseResp is used below as the new chat's numeric id; "0" means nothing was
                    // created, and tempResMob then tells why: 102 an active chat already exists,
                    // with caseDesc appended to the message, 103 the chat id exists, and anything
                    // else is logged.
                    if (caseResp != "0")
                    {
                        if (createInfo.customtags != null)
                        {
                            // Each custom tag is inserted on its own; a failing tag is logged and
                            // skipped without affecting the chat.
                            foreach (KeyValuePair<string, string> uploadTag in createInfo.customtags)
                            {
                                try
                                {
                                    sqlApi.APIInsertUploadUserDetails(teamid, caseResp, uploadTag.Key, uploadTag.Value, "CHATAPI");
                                }
                                catch (Exception ex)
                                {
                                    TextLog.Error("", "garronor", "customtags :error::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                                }
                            }
                        }

                        bool bChatSuccess = true;

                        if (createInfo.message != null && createInfo.message.Count > 0)
                        {

                            // Messages are stored oldest first by their parsed date, whatever
                            // order the request listed them in.
                            createInfo.message = createInfo.message.OrderBy(c => Convert.ToDateTime(c.date)).ToList();

                            foreach (MOMTmessage chatMsg in createInfo.message)
                            {
                                // inbound becomes MO and outbound MT; other type names pass
                                // through unchanged.
                                string msgType = chatMsg.type.ToString();
                                if (msgType == "inbound") { msgType = "MO"; }
                                if (msgType == "outbound") { msgType = "MT"; }

                                // A message with no text but an attachment list gets text built
                                // from its attachments. For an inbound message with attachments
                                // the text becomes ATTACHMENT| plus type:url pairs joined by
                                // semicolons, e.g. T1:U1;T2:U2, and the list is cleared so SaveMT
                                // stores no separate attachment rows. GetAttachments reads this
                                // form back when the conversation is fetched. Otherwise the text
                                // is just ATTACHMENT and the list is kept.
                                string extraDetails = "ATTACHMENT";
                                if (string.IsNullOrEmpty(chatMsg.text?.Trim()) && chatMsg.attachment != null)
                                {
                                    if (chatMsg.attachment.Count > 0 && chatMsg.type == eMessageType.inbound)
                                    {
                                        extraDetails = "ATTACHMENT|";
                                        foreach (APIAttachment attachment in chatMsg.attachment)
                                        {
                                            extraDetails = extraDetails + attachment.Type + ":" + attachment.Url + ";";
                                        }
                                        extraDetails = extraDetails.TrimEnd(';');
                                        chatMsg.attachment = null;
                                    }

                                    chatMsg.text = string.IsNullOrEmpty(chatMsg.text) ? extraDetails : chatMsg.text;
                                }

                                DateTime messageTimeStamp = Convert.ToDateTime(chatMsg.date);
                                // Initial messages are read as UTC, unlike SendMessage, which uses
                                // the team's time zone.
                                messageTimeStamp = CustomTime.GetServerDateTime("UTC", messageTimeStamp);

                                // The team row's SHORTCODE becomes the sender id, and the account
                                // id fills the mobile-number slot of the saved conversation.
                                long lSaveMTStatus = SaveMT(teamid, usergroupid, "", strChannelId.GetInt(), caseResp, dtTeamMeta.Rows[0]["SHORTCODE"].ToString(), createInfo.chatid,
                                    strAccountId, chatMsg.text, msgType, messageTimeStamp, dtMeta, "", chatMsg.attachment);

                                // Any value other than 1 is checked against 0, 2 and 3. Each of
                                // those deletes the new chat and stops the loop, with
                                // INTERNAL_ERROR for 0 and 3 and HAS_SPAM for 2; other values let
                                // the loop continue.
                                if (lSaveMTStatus != 1)
                                {
                                    if (lSaveMTStatus == 0)
                                    {
                                        DeleteChatId(caseResp.GetLong());
                                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                        bChatSuccess = false;
                                        break;
                                    }
                                    else if (lSaveMTStatus == 2)
                                    {
                                        DeleteChatId(caseResp.GetLong());
                                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_HAS_SPAM", langCode);
                                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                        bChatSuccess = false;
                                        break;
                                    }
                                    else if (lSaveMTStatus == 3)
                                    {
                                        DeleteChatId(caseResp.GetLong());
                                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                                        bChatSuccess = false;
                                        break;
                                    }
                                }

                            }
                        }

                        // Only a fully stored chat is announced. An assigned chat is added to the
                        // agent's active list and logged as active; otherwise it is added to the
                        // queue and logged as queued. Then the chat-created trigger fires and the
                        // response carries the chat id.
                        if (bChatSuccess)
                        {
                            if (isAssigneeValid)
                            {
                                ChatBroadcaster.Add2Active(usergroupid, teamid, caseResp, assigneId.GetLong(), true);
                                SqlChatLogActions.ChatActive(usergroupid, teamid, caseResp.GetLong(), assigneename, "Cratead assigned to agent  by api", CustomTime.Get());
                            }
                            else
                            {
                                ChatBroadcaster.Add2Q(usergroupid, teamid, caseResp);
                                SqlChatLogActions.ChatQueued(usergroupid, teamid, caseResp.GetLong(), "chatapi", "Cratead and moved to queue", CustomTime.Get());
                            }

                            SqlEventRules.SaveTriggerOnChatCreated(caseResp.GetLong(), teamid, "New Conversation", "api");

                            CreateChatResponse resp = new CreateChatResponse();
                            resp.chatid = createInfo.chatid;

                            msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_CREATED", langCode);
                            APICommon.SetSuccess(ref oRes, msgProp, resp);
                        }
                        else
                        {
                            // The chat is deleted again and the failure message chosen inside the
                            // loop is returned; DeleteChatId skips ids of 0 or below.
                            DeleteChatId(caseResp.GetLong());
                            APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                        }
                    }
                    else if (tempResMob == "102")
                    {
                        // caseDesc is appended after a | so the caller can see which chat is
                        // already active.
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_ACTIVECHAT_EXISTS", langCode);
                        msgProp.Message = msgProp.Message + "|" + caseDesc;
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    }
                    else if (tempResMob == "103")
                    {

                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHATID_EXISTS", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);

                    }
                    else
                    {
                        // Insert outcomes other than 102 and 103 are logged with the raw
                        // tempResMob value.
                        TextLog.Info("", "garronor", "caseResp:" + tempResMob + " | CHAT CREATION FAILED NEAR PROCEDURE CHECK");
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    }
                    #endregion

                }
                #endregion

            }
            catch (Exception ex)
            {
                // Exceptions anywhere in creation, for example a null channelparams or a missing
                // column, are logged and reported as INTERNAL_ERROR; a chat already created before
                // the exception is not deleted by this handler.
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
            }
            finally
            {
                sqlLogin = null; dtTeamMeta = null; dtMeta = null; sqlApi = null;
            }

            return oRes;
        }
        /// <summary>
        /// Stores one message of a chat through SaveMTMO_API and attaches any attachments to the
        /// resulting history id. The push target comes from the chat's channel row, else the
        /// gateway default for the channel, else ngmp. Returns the history id, or 0 when anything
        /// throws, because the exception is logged and swallowed.
        /// </summary>
        private long SaveMT(int teamId, int usergroupid, string agentId, int channel, string localchatID, string senderId, string caseId, string mobileNum, string message, string msgtype, DateTime datereq, DataTable dtTeamMeta, string agentname, List<APIAttachment> attachmentList)
        {
            long historyid = 0;
            try
            {
                // convInfo ties the message to the case id, the numeric chat id, the customer
                // number and the channel.
                ConvInfo convInfo = new ConvInfo();
                convInfo.convid = caseId;
                convInfo.chatid = localchatID;
                convInfo.mob = mobileNum;
                convInfo.agent = agentId;
                convInfo.channel = channel.ToString();



                ConvHistory convHistory = new ConvHistory();
                convHistory.agentid = agentId;
                // Each stored message gets a newly generated id from Tools.GenerateID.
                convHistory.mttid = Tools.GenerateID();
                // Same text handling as SendMessage: !NEWLINE! becomes a line break, the text is
                // HTML-decoded, and only then are < and > replaced with spaces.
                convHistory.msg = WebUtility.HtmlDecode(message.Replace("!NEWLINE!", Environment.NewLine)).Replace(">", " ").Replace("<", " ");
                convHistory.datetrans = datereq;
                convHistory.msgtype = msgtype;
                convHistory.senderid = senderId;
                convHistory.tmplid = "-1";

                // With no channel row the target is ngmp at once. A row with an empty pushto
                // instead asks GatewaySettings for the channel's default, with sms passed as
                // EnumParse's default, and falls back to ngmp if that is empty too. A non-empty
                // pushto is trimmed and lower-cased.
                DataTable dt = SqlChatActions.ValidateChannel(teamId, channel, localchatID);
                string socialId = string.Empty, servicekey = string.Empty, pushTo = String.Empty;
                if (dt != null && dt.Rows.Count > 0)
                {
                    socialId = dt.Rows[0]["socialid"].ToString().Trim();
                    servicekey = dt.Rows[0]["servicekey"].ToString().Trim();
                    pushTo = dt.Rows[0]["pushto"].ToString().Trim().ToLower();
                }
                else
                {
                    pushTo = "ngmp";
                }

                if (string.IsNullOrEmpty(pushTo))
                {
                    var chatChannel = ChatGeneral.EnumParse(channel.ToString(), eChannel.sms);
                    pushTo = GatewaySettings.GetDefaultPushTo(chatChannel);

                    if (string.IsNullOrEmpty(pushTo))
                    {
                        pushTo = "ngmp";
                    }
                }

                #region SendMessage To CHAT V4
                SqlChatApiActions sqlApi = new SqlChatApiActions();
                // convHistory is passed by ref and its historyid is read only after this call, so
                // the attachment rows below need this step to have run first.
                sqlApi.SaveMTMO_API(ref convHistory, convInfo, pushTo, teamId, false, 5);
                historyid = convHistory.historyid.GetLong();
                if (attachmentList != null)
                {
                    // One attachment row per item, then the item count is stored for the same
                    // history id; a null list stores nothing.
                    foreach (APIAttachment Attachment in attachmentList)
                    {
                        sqlApi.InsertAttachments(convHistory.historyid.GetLong(), string.Empty, Attachment.Type, Attachment.Url, 0, 0);
                    }
                    sqlApi.InsertAttachmentCount(convHistory.historyid.GetLong(), attachmentList.Count);
                }
                sqlApi = null;

                #endregion
            }
            catch (Exception ex)
            {
                // The history id stays 0 on any failure, which CreateChat and CreateChat_v2 treat
                // as an internal error that deletes the new chat, and AppendMessages_V2 treats as
                // an internal error.
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
            return historyid;
        }
        /// <summary>
        /// Removes a chat by numeric id through the SPCHAT_DEL_CHAT_V1 stored procedure on the
        /// DSN_CHAT connection. Ids of 0 or below are ignored, and errors are logged without being
        /// rethrown, so callers do not learn whether the delete worked.
        /// </summary>
        private void DeleteChatId(long chatid)
        {
            try
            {
                if (chatid > 0)
                {
                    // The using block disposes the DBFactory, and its connection, when the
                    // procedure returns or throws.
                    using (DBFactory dbFactory = new DBFactory("DSN_CHAT"))
                    {
                        dbFactory.AddInParam("CHATID", SqlType.BigInt, chatid);
                        dbFactory.RunProc("SPCHAT_DEL_CHAT_V1");
                    }
                }
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Checks SendMessage's messages in two passes. First the text length against the channel's
        /// CHAT_CHAR_LIMIT_&lt;channelId&gt; config, a pass that is skipped when that limit reads
        /// as 0 or less. Then each date must parse, fall no earlier than the previous calendar
        /// year, and not lie in the future. eType is set to 1 or 3 for the first failure only; an
        /// exception returns false and leaves eType as it was.
        /// </summary>
        private bool ValidateMessage(MOMessageList msgList, int teamid, int channelId, ref int eType)
        {
            bool Bisvalid = true;

            try
            {
                int charLimit = ConfigHandler.GetConfigValue("CHAT_CHAR_LIMIT_" + channelId).GetInt();
                if (charLimit > 0)
                {
                    foreach (MOmessage item in msgList.message)
                    {
                        // The untrimmed length is compared, so a limit of 160 rejects 161
                        // characters even if some of them are spaces; a null text throws and ends
                        // the check as invalid.
                        if (item.text.Length > charLimit)
                        {
                            Bisvalid = false;
                            eType = 1;
                            break;
                        }
                    }
                }

                if (Bisvalid)
                {
                    foreach (MOmessage item in msgList.message)
                    {
                        DateTime tempMsgDate = new DateTime();
                        if (!DateTime.TryParse(item.date, out tempMsgDate))
                        {
                            Bisvalid = false;
                            eType = 3;
                            break;
                        }
                        else
                        {
                            tempMsgDate = tempMsgDate.ToUniversalTime();
                            // Compares calendar years only: in year Y any date in Y-1 passes, even
                            // its first day, while any date in Y-2 fails. ToUniversalTime treats a
                            // parsed date without an offset as local time.
                            if (tempMsgDate.Year < DateTime.Now.Year - 1)
                            {
                                Bisvalid = false;
                                eType = 3;
                                break;
                            }
                            else
                            {
                                // Both sides are in UTC here, so a date even a second ahead of the
                                // server clock fails.
                                if (tempMsgDate > DateTime.Now.ToUniversalTime())
                                {
                                    Bisvalid = false;
                                    eType = 3;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch 
            {
                Bisvalid = false;
            }

            return Bisvalid;
        }
        /// <summary>
        /// Same two-pass check for CreateChat's MOMTmessage list, but with the trimmed text length.
        /// A message without text fails as state 1 only when its attachment list exists but is
        /// empty; a null list passes.
        /// </summary>
        private bool ValidateMOMTMessage(List<MOMTmessage> msgList, int teamid, int channelId, ref int eType)
        {
            bool Bisvalid = true;

            try
            {
                int charLimit = ConfigHandler.GetConfigValue("CHAT_CHAR_LIMIT_" + channelId).GetInt();
                if (charLimit > 0)
                {
                    foreach (MOMTmessage item in msgList)
                    {                        
                        if (!string.IsNullOrEmpty(item.text))
                        {
                            if (item.text.Trim().Length > charLimit)
                            {
                                Bisvalid = false;
                                eType = 1;
                                break;
                            }
                        }
                        else
                        {
                            if (item.attachment != null && item.attachment.Count == 0)
                            {
                                Bisvalid = false;
                                eType = 1;
                                break;
                            }
                        }
                    }
                }

                if (Bisvalid)
                {
                    foreach (MOMTmessage item in msgList)
                    {
                        DateTime tempMsgDate = new DateTime();
                        if (!DateTime.TryParse(item.date, out tempMsgDate))
                        {
                            Bisvalid = false;
                            eType = 3;
                            break;
                        }
                        else
                        {
                            tempMsgDate = tempMsgDate.ToUniversalTime();
                            if (tempMsgDate.Year < DateTime.Now.Year - 1)
                            {
                                Bisvalid = false;
                                eType = 3;
                                break;
                            }
                            else
                            {
                                if (tempMsgDate > DateTime.Now.ToUniversalTime())
                                {
                                    Bisvalid = false;
                                    eType = 3;
                                    break;
                                }
                            }
                        }
                    }                    
                }
            }
            catch 
            {
                Bisvalid = false;
            }

            return Bisvalid;
        }
        /// <summary>
        /// Version used by the v2 methods. The length pass matches the one above, but a message
        /// without text needs an Attachment object. Dates come from the already typed Timestamp,
        /// and on the SMS channel any attachment fails with state 4.
        /// </summary>
        private bool ValidateMOMTMessage(List<ChatMessage> msgList, int teamid, int channelId, ref int eType)
        {
            bool Bisvalid = true;

            try
            {
                int charLimit = ConfigHandler.GetConfigValue("CHAT_CHAR_LIMIT_" + channelId).GetInt();
                if (charLimit > 0)
                {
                    foreach (ChatMessage item in msgList)
                    {                        
                        if (!string.IsNullOrEmpty(item.Text))
                        {
                            if (item.Text.Trim().Length > charLimit)
                            {
                                Bisvalid = false;
                                eType = 1;
                                break;
                            }
                        }
                        else
                        {
                            if (item.Attachment == null)
                            {
                                Bisvalid = false;
                                eType = 1;
                                break;
                            }
                        }
                    }
                }

                if (Bisvalid)
                {
                    foreach (var item in msgList)
                    {
                        // Timestamp is already a DateTime, so no parse failure can occur; only the
                        // year and future tests set state 3 here.
                        DateTime tempMsgDate = item.Timestamp;
                        tempMsgDate = tempMsgDate.ToUniversalTime();
                        if (tempMsgDate.Year < DateTime.Now.Year - 1)
                        {
                            Bisvalid = false;
                            eType = 3;
                            break;
                        }
                        else
                        {
                            if (tempMsgDate > DateTime.Now.ToUniversalTime())
                            {
                                Bisvalid = false;
                                eType = 3;
                                break;
                            }
                        }
                    }
                }

                // Runs only after the length and date passes succeed, so a message that fails both
                // length and SMS attachment rules reports state 1.
                if (Bisvalid && channelId == (int)IMIChannelId.SMS)
                {
                    foreach (ChatMessage item in msgList)
                    {                        
                        if (item.Attachment != null)
                        {
                            Bisvalid = false;
                            eType = 4;
                            break;
                        }
                    }
                }
            }
            catch 
            {
                Bisvalid = false;
            }

            return Bisvalid;
        }
        /// <summary>
        /// Returns an empty string for an acceptable customer id, or text starting with ERROR|
        /// describing the first broken rule. Rules come from the user group's metadata rows:
        /// custid_isfixed 1 requires exactly custid_fixed characters and 2 at most that many;
        /// custid_numeric Y requires digits only, and custid_alphanumeric Y letters and digits
        /// only. With no settings table the id must have at most 25 characters, all alphanumeric.
        /// An exception is logged and the empty string is returned.
        /// </summary>
        private string ValidateCustomerId(string customerId, int TeamId, int userGroupId)
        {
            string outMsg = string.Empty;

            try
            {
                DataTable dtCustIdSetting = SqlChat.GetCustIdSetting(userGroupId);

                if (dtCustIdSetting != null)
                {
                    string isFixed = ""; string fixedValue = "";
                    DataRow[] rowItem = dtCustIdSetting.Select("metaname='custid_isfixed'");
                    DataRow[] rowItem1 = dtCustIdSetting.Select("metaname='custid_numeric'");
                    DataRow[] rowItem2 = dtCustIdSetting.Select("metaname='custid_alphanumeric'");
                    DataRow[] rowItem3 = dtCustIdSetting.Select("metaname='custid_fixed'");

                    // With custid_isfixed 1 and custid_fixed 8, a 7-character id fails; with
                    // custid_isfixed 2 the same id passes and a 9-character one fails.
                    if (rowItem != null && rowItem.Length > 0)
                    {
                        isFixed = rowItem[0]["metavalue"].ToString();
                        fixedValue = rowItem3[0]["metavalue"].ToString();
                        if (isFixed == "1")
                        {
                            if (customerId.Length != int.Parse(fixedValue))
                            {
                                outMsg = "ERROR|Customer ID must be " + fixedValue + " chars";
                                return outMsg;
                            }
                        }
                        else if (isFixed == "2")
                        {
                            if (customerId.Length > int.Parse(fixedValue))
                            {
                                outMsg = "ERROR|Please enter Customer ID upto " + fixedValue + " chars Only";
                                return outMsg;
                            }
                        }
                    }

                    string isNumaric = string.Empty;
                    // The numeric and alphanumeric rules run independently of the length rule, so
                    // an id can fail on either after passing the length check.
                    if (rowItem1 != null && rowItem1.Length > 0)
                    {
                        isNumaric = rowItem1[0]["metavalue"].ToString();
                        if (isNumaric == "Y" && !Tools.IsNumeric(customerId))
                        {
                            outMsg = "ERROR|Please enter numeric only in CustomerID field";
                            return outMsg;
                        }
                    }

                    string isAlphaNumeric = string.Empty;
                    if (rowItem2 != null && rowItem2.Length > 0)
                    {
                        isAlphaNumeric = rowItem2[0]["metavalue"].ToString();
                        if (isAlphaNumeric == "Y" && !Tools.IsAlphaNumeric(customerId))
                        {
                            outMsg = "ERROR|Please enter chars and numeric only in CustomerID field";
                            return outMsg;
                        }
                    }
                }
                else
                {
                    // Without a settings table, 25 characters is the fixed upper bound; a
                    // 26-character id fails before the alphanumeric check is reached.
                    if (customerId.Length > 25)
                    {
                        outMsg = "ERROR|Please enter Customer ID upto 25 chars Only";
                        return outMsg;
                    }

                    else if (!Tools.IsAlphaNumeric(customerId))
                    {
                        outMsg = "ERROR|Please enter chars and numeric only in CustomerID field";
                        return outMsg;
                    }
                }
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }

            return outMsg;
        }
        /// <summary>
        /// Asks SqlChat for the team's state on this channel through a ref parameter that starts as
        /// SMS_TEAM_USAGE_FULL, logs it, and returns it as a string; both create methods reject
        /// "-1" and "0".
        /// </summary>
        private string ValidateTeamChannelCheck(int iTeamId, int iChannelId)
        {
            int iState = (int)IMIChatState.SMS_TEAM_USAGE_FULL;
            SqlChat.ValidateTeamChannelCheck(iTeamId, iChannelId, ref iState);
            TextLog.Info("", "garronor", "ValidateTeamChannelCheck:" + iState.ToString());
            return iState.ToString();
        }
        /// <summary>
        /// Returns one chat's details and message history. GetChatHistoryList fills a DataSet whose
        /// first table holds the chat row, the second its messages and the third the attachments,
        /// which GetAttachments matches to messages by historyid. DB_FAILURE and
        /// CHAT_INVALID_CHATID states map to errors before any table is read.
        /// </summary>
        public APIResponse GetConversation(string chatID, TeamInfo teaminfo)
        {
            int iState = (int)IMIChatState.SMS_TEAM_USAGE_FULL;

            APIResponse oRes = new APIResponse();
            MessageProp msgProp = new MessageProp();

            SqlChatApiActions sqlApi = new SqlChatApiActions();
            string timeZone=string.Empty;
            try
            {
                // Only an exactly empty id is rejected before the lookup.
                if (chatID == string.Empty)
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_NOTEXISTS", langCode);
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    return oRes;
                }

                // iState is set through the ref parameter and is checked before the DataSet, which
                // may be null when the state reports a failure.
                DataSet ds = sqlApi.GetChatHistoryList(chatID, teaminfo.teamid, teaminfo.usergroupid, ref iState);
                if (iState == (int)IMIChatState.DB_FAILURE)
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                }
                else if (iState == (int)IMIChatState.CHAT_INVALID_CHATID)
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_NOTEXISTS", langCode);
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                }
                else
                {
                    ChatConversation conv = new ChatConversation();
                    List<ChatMessages> msgs = new List<ChatMessages>();

                    if (ds != null && ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0] != null && ds.Tables[0].Rows.Count > 0)
                        {
                            string status = string.Empty;

                            // The channel name is the eChannel member name for the channelid, or
                            // null when no member has that value.
                            conv.channel = Enum.GetName(typeof(eChannel), ds.Tables[0].Rows[0]["channelid"].ToString().GetInt());
                            conv.useridentifier = ds.Tables[0].Rows[0]["mobileno"].ToString();
                            conv.chatid = ds.Tables[0].Rows[0]["convid"].ToString();
                            // Status codes map as 1 Active, 2 Archive, 4 Close, 3 Queue; any other
                            // code leaves the status empty.
                            if (ds.Tables[0].Rows[0]["status"].ToString() == "1")
                            {
                                status = "Active";
                            }
                            else if (ds.Tables[0].Rows[0]["status"].ToString() == "2")
                            {
                                status = "Archive";
                            }
                            else if (ds.Tables[0].Rows[0]["status"].ToString() == "4")
                            {
                                status = "Close";
                            }
                            else if (ds.Tables[0].Rows[0]["status"].ToString() == "3")
                            {
                                status = "Queue";
                            }

                            conv.status = status;
                            conv.userid = ds.Tables[0].Rows[0]["customerid"].ToString();
                            conv.agentid = ds.Tables[0].Rows[0]["agentid"].ToString();

                        }

                        if (ds.Tables[1] != null && ds.Tables[1].Rows.Count > 0)
                        {
                            ChatMessages cMsg = null;
							// The team's time zone is fetched once, and each message's date_create
							// is converted to that zone's user time and written to four decimal
							// places of a second.
							timeZone = GetTimeZonebyTeamid(teaminfo.teamid);
                            for (int i = 0; i < ds.Tables[1].Rows.Count; i++)
                            {
                                cMsg = new ChatMessages();                                
                                cMsg.type = ds.Tables[1].Rows[i]["chattype"].ToString();
								DateTime datecreate = Convert.ToDateTime(ds.Tables[1].Rows[i]["date_create"].ToString());
                                datecreate = CustomTime.GetUserDateTime(timeZone, datecreate);
                                cMsg.date = datecreate.ToString("yyyy-MM-dd HH:mm:ss.ffff");
                                // GetAttachments sets both the attachment list and the body for
                                // message row i.
                                GetAttachments(ds, cMsg, i, ref cMsg);
                                msgs.Add(cMsg);                
                
                            }
                            conv.message = msgs;
                        }

                        // The success text is looked up in English directly rather than through
                        // langCode.
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CONVERSATION", eLanguage.ENG.GetHashCode());
                        APICommon.SetSuccess(ref oRes, msgProp, conv);
                    }
                    else
                    {
                        // An empty DataSet despite a non-failure state is logged with the chat id
                        // and reported as INTERNAL_ERROR.
                        TextLog.Info(workspaceId, "garronor", "CHAT DETAILS NOT FOUND:" + chatID); 
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
            }
            finally
            {
                msgProp = null; sqlApi = null;
            }
            return oRes;
        }
        /// <summary>
        /// Returns a customer's conversation on one channel. The channel name is matched, ignoring
        /// case, against SMS, FB, LIVECHAT, TWITTER, EMAIL, WECHAT, WHATSAPP, SKYPE and GENERIC.
        /// The result is built as in the chat-id overload, except that a missing chat gives
        /// CHATS_NOTEXISTS and the status labels are Archived and Closed.
        /// </summary>
        public APIResponse GetConversation(string channel, string userid, TeamInfo teaminfo)
        {
            int iState = (int)IMIChatState.SMS_TEAM_USAGE_FULL;
            APIResponse oRes = new APIResponse();
            MessageProp msgProp = new MessageProp();
            SqlChatApiActions sqlApi = new SqlChatApiActions();
            string timeZone=string.Empty;
            try
            {
                int iChannel = 0;

                if (channel.ToUpper() == "SMS")
                {
                    iChannel = (int)eChannel.sms;
                }
                else if (channel.ToUpper() == "FB")
                {
                    iChannel = (int)eChannel.fb;
                }
                else if (channel.ToUpper() == "LIVECHAT")
                {
                    iChannel = (int)eChannel.webchat;
                }
                else if (channel.ToUpper() == "TWITTER")
                {
                    iChannel = (int)eChannel.twitter;
                }
                else if (channel.ToUpper() == "EMAIL")
                {
                    iChannel = (int)eChannel.email;
                }
                else if (channel.ToUpper() == "WECHAT")
                {
                    iChannel = (int)eChannel.wechat;
                }
                else if (channel.ToUpper() == "WHATSAPP")
                {
                    iChannel = (int)eChannel.whatsapp;
                }
                else if (channel.ToUpper() == "SKYPE")
                {
                    iChannel = (int)eChannel.skype;
                }
                else if (channel.ToUpper() == "GENERIC")
                {
                    iChannel = (int)eChannel.generic;
                }
                else
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_CHANNEL", langCode);
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    return oRes;
                }

                // The lookup is by channel and user id within the team and user group, and iState
                // is reported the same way as in the chat-id overload.
                DataSet ds = sqlApi.GetChatHistoryList(iChannel, userid, teaminfo.teamid, teaminfo.usergroupid, ref iState);
                if (iState == (int)IMIChatState.DB_FAILURE)
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                }
                else if (iState == (int)IMIChatState.CHAT_INVALID_CHATID)
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHATS_NOTEXISTS", langCode);
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                }
                else
                {
                    ChatConversation conv = new ChatConversation();
                    List<ChatMessages> msgs = new List<ChatMessages>();

                    if (ds != null && ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0] != null && ds.Tables[0].Rows.Count > 0)
                        {
                            string status = string.Empty;

                            conv.channel = Enum.GetName(typeof(eChannel), ds.Tables[0].Rows[0]["channelid"].ToString().GetInt());
                            conv.useridentifier = ds.Tables[0].Rows[0]["mobileno"].ToString();
                            conv.chatid = ds.Tables[0].Rows[0]["convid"].ToString();
                            if (ds.Tables[0].Rows[0]["status"].ToString() == "1")
                            {
                                status = "Active";
                            }
                            else if (ds.Tables[0].Rows[0]["status"].ToString() == "2")
                            {
                                status = "Archived";
                            }
                            else if (ds.Tables[0].Rows[0]["status"].ToString() == "4")
                            {
                                status = "Closed";
                            }
                            else if (ds.Tables[0].Rows[0]["status"].ToString() == "3")
                            {
                                status = "Queue";
                            }

                            conv.status = status;
                            conv.userid = ds.Tables[0].Rows[0]["customerid"].ToString();
                            conv.agentid = ds.Tables[0].Rows[0]["agentid"].ToString();

                        }

                        if (ds.Tables[1] != null && ds.Tables[1].Rows.Count > 0)
                        {
                            ChatMessages cMsg = null;
							timeZone = GetTimeZonebyTeamid(teaminfo.teamid);
                            for (int i = 0; i < ds.Tables[1].Rows.Count; i++)
                            {
                                cMsg = new ChatMessages();
                                cMsg.type = ds.Tables[1].Rows[i]["chattype"].ToString();
								DateTime datecreate = Convert.ToDateTime(ds.Tables[1].Rows[i]["date_create"].ToString());
                                datecreate = CustomTime.GetUserDateTime(timeZone, datecreate);
                                cMsg.date = datecreate.ToString("yyyy-MM-dd HH:mm:ss.ffff");
                                // The body set here is replaced in GetAttachments, which sets the
                                // body for every message type.
                                cMsg.body = ds.Tables[1].Rows[i]["msg"].ToString();
                                GetAttachments(ds, cMsg, i, ref cMsg);
                                msgs.Add(cMsg);                              
                               
                            }
                            conv.message = msgs;
                        }

                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CONVERSATION", eLanguage.ENG.GetHashCode());
                        APICommon.SetSuccess(ref oRes, msgProp, conv);
                    }
                    else
                    {
                        msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                        APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
            }
            finally
            {
                msgProp = null; sqlApi = null;
            }
            return oRes;
        }

        /// <summary>
        /// Fills cMsg.attachment and cMsg.body for message row i of the second table. For an MT
        /// message every attachment row with the same historyid adds its path, with the
        /// ATTCHMENT_PATH config prefix swapped for ATTCHMENT_VIRTUAL and backslashes turned into
        /// slashes. For other types the links are read from the message text when it starts with
        /// ATTACHMENT|, the form CreateChat writes for inbound attachments. Both callers pass the
        /// same object as cMsg and by ref.
        /// </summary>
        private static void GetAttachments(DataSet ds, ChatMessages cMsg, int i, ref ChatMessages cMsgAttachment)
        {
            if (ds.Tables[2] != null && ds.Tables[2].Rows.Count > 0)
            {
                string links = string.Empty;
                for (int j = 0; j < ds.Tables[2].Rows.Count; j++)
                {
                    // Each attachment row is compared with the message by historyid as strings, so
                    // the whole third table is scanned once per message.
                    if (ds.Tables[1].Rows[i]["historyid"].ToString() == ds.Tables[2].Rows[j]["historyid"].ToString())
                    {
                        if (cMsg.type == "MT")
                        {
                            var path = ds.Tables[2].Rows[j]["path"].ToString().Replace(
                                        ConfigHandler.GetConfigValue("ATTCHMENT_PATH"),
                                        ConfigHandler.GetConfigValue("ATTCHMENT_VIRTUAL")) + ",";
                            links = links + path.Replace(@"\", @"/"); path = string.Empty;
                        }
                        else
                        {
                            if(ds.Tables[1].Rows[i]["msg"].ToString().StartsWith("ATTACHMENT|"))
                            {
                                // Drops the 11-character ATTACHMENT| prefix and splits the rest on
                                // semicolons, keeping each item from its seventh character on;
                                // this runs again for every attachment row matched to the message.
                                string[] items = ds.Tables[1].Rows[i]["msg"].ToString().Substring(11).Split(';');
                                foreach (string item in items)
                                {
                                    links = links + item.Substring(6) + ",";
                                }
                            }                            
                        } 
                    }                   
                }
                // Links are collected with trailing commas; trimming and splitting turns a,b, into
                // the list a and b, and no links gives a null list.
                if (!string.IsNullOrEmpty(links))
                {
                    string linkString = links.Trim(',');
                    List<string> attachmentlist = linkString.Split(',').ToList();
                    cMsg.attachment = attachmentlist;
                }
                else
                {
                    cMsg.attachment = null;                                
                }
            }
            else
            {
                cMsg.attachment = null;
            }
            
            // An inbound message whose text was only the attachment marker gets an empty body once
            // its links were found; every other message gets its stored text as the body.
            if (cMsg.type == "MO")
            {
                if (ds.Tables[1].Rows[i]["msg"].ToString().StartsWith("ATTACHMENT|") && cMsg.attachment != null)
                {
                    cMsg.body = string.Empty; 
                }
                else
                {
                    cMsg.body = ds.Tables[1].Rows[i]["msg"].ToString();
                }
            }
            else
            {
                cMsg.body = ds.Tables[1].Rows[i]["msg"].ToString();
            }
        }

        /// <summary>
        /// Lists the team's conversations from GetConversion, one Conversation per row, with
        /// customername as useridentifier and socialid as asset. An empty result is reported as a
        /// failure with EMPTY_CONVERSATION, not as an empty success list.
        /// </summary>
        public APIResponse GetConversationsList(TeamInfo teaminfo)
        {
            APIResponse oRes = new APIResponse();
            MessageProp msgProp = null;
            List<Conversation> conversationList = new List<Conversation>();
            try
            {
                SqlChatApiActions sqlApi = new SqlChatApiActions();
                DataTable dtConv = sqlApi.GetConversion(teaminfo.usergroupid, teaminfo.teamid);

                if (dtConv != null && dtConv.Rows.Count > 0)
                {
                    for (int i = 0; i < dtConv.Rows.Count; i++)
                    {
                        Conversation ch = new Conversation();
                        ch.chatid = dtConv.Rows[i]["convid"].ToString();
                        ch.channel = dtConv.Rows[i]["channel"].ToString();
                        ch.status = dtConv.Rows[i]["status"].ToString();
                        ch.userid = dtConv.Rows[i]["customerid"].ToString();
                        ch.useridentifier = dtConv.Rows[i]["customername"].ToString();
                        ch.agentid = dtConv.Rows[i]["agentid"].ToString();
                        ch.asset = dtConv.Rows[i]["socialid"].ToString();
                        conversationList.Add(ch);
                    }
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CONVERSATION", eLanguage.ENG.GetHashCode());
                    APICommon.SetSuccess(ref oRes, msgProp, conversationList);
                }
                else
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_EMPTY_CONVERSATION", eLanguage.ENG.GetHashCode());
                    APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);                   
                }
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", langCode);
                APICommon.SetFail(ref oRes, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
            }
            return oRes;
        }

        /// <summary>
        /// Reads the TIMEZONE column of the first row from APIGetUserGroupTimezone. Returns an
        /// empty string when there is no row or the lookup throws, including on a null table, and
        /// logs the error.
        /// </summary>
        public string GetTimeZonebyTeamid(int iTeamId)
        {
            string timeZone = string.Empty;
            try
            {
                SqlChatApiActions sqlApi = new SqlChatApiActions();
                DataTable dtTimezone = sqlApi.APIGetUserGroupTimezone(iTeamId);
                if (dtTimezone.Rows.Count > 0)
                {
                    timeZone = dtTimezone.Rows[0]["TIMEZONE"].ToString();
                }
                sqlApi = null;
            }
            catch (Exception ex)
            {
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
            return timeZone;
        }

        #region v2 Api Implementation
        /// <summary>
        /// Creates a chat from a Chat request and returns a message key instead of filling an
        /// APIResponse; errorMsg carries extra text only for ACTIVECHAT_EXISTS. It requires
        /// teaminfo and reads team row and metadata in one DataSet call. The customer identity
        /// comes from DestinationId and the channel asset from AssetId, and facebook and api are
        /// accepted where CreateChat uses fb and generic. The active or queued log entry is written
        /// right after the profile insert, before messages are saved.
        /// </summary>
        public string CreateChat_v2(Chat createInfo, TeamInfo teaminfo, out string errorMsg)
        {
            // Returned as is only when no later step assigns a key.
            string errorNo = "GARRONOR_CHAT_CREATED_REQUESTFAILED";
            int usergroupid = 0;
            int teamid = 0;
                      


            SqlChatApiActions sqlApi = new SqlChatApiActions();
            SqlChatLogin sqlLogin = new SqlChatLogin("");
            ChatRepository _chatRepository = new ChatRepository();
            DataTable dtTeamMeta = null;
            DataTable dtMeta = null;

            errorMsg = string.Empty;
            try
            {
                bool bValid = true;
                string accountId = string.Empty;
                string strAccountId = string.Empty;

                #region Team Validations
                if (teaminfo == null)
                {
                    return "GARRONOR_TEAMINFO_NOTFOUND";
                }

                DataSet dsTeamMeta = null;
                if (teaminfo != null)
                {
                    teamid = teaminfo.teamid;
                    usergroupid = teaminfo.usergroupid;

                    dsTeamMeta = new DataSet();
                    // GetTeamDetails must return exactly two tables, the team row first and the
                    // name/value metadata second, and both must have rows.
                    dsTeamMeta = _chatRepository.GetTeamDetails(teamid, usergroupid);

                    if (dsTeamMeta.Tables.Count != 2)
                    {
                        return "GARRONOR_TEAMINFO_NOTFOUND";
                    }
                    dtTeamMeta = dsTeamMeta.Tables[0];
                    dtMeta = dsTeamMeta.Tables[1];

                    if ((dtTeamMeta == null) || (dtTeamMeta.Rows.Count == 0) || (dtMeta == null) || (dtMeta.Rows.Count == 0))
                    {
                        return "GARRONOR_TEAMINFO_NOTFOUND";
                    }
                }
                else
                {
                    return "GARRONOR_TEAMINFO_NOTFOUND";
                }
                #endregion

                #region  Parameters initialize and assigning required
                Dictionary<string, string> channelparams = new Dictionary<string, string>();
                channelparams.EditKeyValue("teamid", teamid.ToString());
                channelparams.EditKeyValue("usergroupid", usergroupid.ToString());
                channelparams.EditKeyValue("filter", "");
                channelparams.EditKeyValue("aliasfilter", "");
                // socialid starts as the raw AssetId and is overwritten per channel below; the
                // twitter and email channels use the account id returned by APINewCheckChannelId.
                channelparams.EditKeyValue("socialid", createInfo.AssetId);
                #endregion

                #region Channel Validations

                string strChannelId = "1";
                if (string.IsNullOrEmpty(createInfo.Channel))
                {
                    return "GARRONOR_INVALID_CHANNEL";
                }
                // Channel names map to ids ignoring case: sms 1, facebook 2, livechat 3, twitter
                // 4, email 5, api 9.
                if (createInfo.Channel.ToLower() == "sms")
                {
                    strChannelId = "1";
                }
                else if (createInfo.Channel.ToLower() == "facebook")
                {
                    strChannelId = "2";
                }
                else if (createInfo.Channel.ToLower() == "livechat")
                {
                    strChannelId = "3";
                }
                else if (createInfo.Channel.ToLower() == "twitter")
                {
                    strChannelId = "4";
                }
                else if (createInfo.Channel.ToLower() == "email")
                {
                    strChannelId = "5";
                }
                else if (createInfo.Channel.ToLower() == "api")
                {
                    strChannelId = "9";
                }
                else
                {
                    return "GARRONOR_INVALID_CHANNEL";
                }

                if (!string.IsNullOrEmpty(strChannelId))
                {
                    channelparams.EditKeyValue("channelid", strChannelId);
                }
                else
                {
                    return "GARRONOR_INVALID_CHANNEL";
                }
                // A failed capacity check is reported here as INVALID_CHANNEL, not as
                // TEAMINFO_NOTFOUND as in CreateChat.
                string iState = ValidateTeamChannelCheck(teamid, strChannelId.GetInt());
                if (iState == "-1" || iState == "0")
                {
                    return "GARRONOR_INVALID_CHANNEL";
                }
                // Email chats need a subject, which later becomes the filter.
                if (strChannelId == "5")
                {
                    if (string.IsNullOrEmpty(createInfo.Subject))
                    {
                        return "GARRONOR_SUBJECT_PARAM_NEEDED";
                    }
                }
                #endregion

                #region perform CustID Validations and Setting CustomerId from Api

                // DestinationId and AssetId are trimmed in place, so a null value throws and ends
                // in INTERNAL_ERROR.
                createInfo.DestinationId = createInfo.DestinationId.Trim();
                createInfo.AssetId = createInfo.AssetId.Trim();

                createInfo.DestinationId = createInfo.DestinationId.Trim();
                createInfo.AssetId = createInfo.AssetId.Trim();
                // A supplied new-customer id is lower-cased, trimmed and checked against the user
                // group rules. CheckCustomerInfo then detects clashes: 2 means the id already
                // belongs to another destination, and 3 that the destination belongs to another
                // customer id. Other results let creation continue.
                if (createInfo.NewCustomer !=null && !string.IsNullOrEmpty(createInfo.NewCustomer.Id))
                {
                    createInfo.NewCustomer.Id = createInfo.NewCustomer.Id.ToLower().Trim();
                    string tempval = ValidateCustomerId(createInfo.NewCustomer.Id, teamid, usergroupid);
                    if (tempval != string.Empty)
                    {
                        return "GARRONOR_INVALID_CUSTID";
                    }
                    int chekHcust = _chatRepository.CheckCustomerInfo(usergroupid, teamid, strChannelId.GetInt(), createInfo.AssetId, createInfo.NewCustomer.Id, createInfo.DestinationId);
                    if (chekHcust == 2)
                    {
                        return "GARRONOR_CUSTID_USEDFOROTHER_DESTINATIONID";
                    }
                    else if (chekHcust == 3)
                    {
                        return "GARRONOR_DEST_USEDFOROTHER_CUSTID";
                    }
                }
                #endregion

                #region channelparams Validation e.g; Sender Params

                if (bValid)
                {
                    // Every channel asks APINewCheckChannelId to recognise the asset for the team,
                    // passing the destination and the new customer's name or UNKNOWN; an error id
                    // ends the request with a channel-specific key.
                    if (strChannelId == "1")
                    {
                        int iShortId = 0;
                        string strTempName = (createInfo.NewCustomer!=null && !string.IsNullOrEmpty(createInfo.NewCustomer.Name)) ? createInfo.NewCustomer.Name.Trim() : "UNKNOWN";
                        sqlApi.APINewCheckChannelId(usergroupid, teamid, createInfo.AssetId.Trim(), "sms", createInfo.DestinationId.Trim(), strTempName, ref iShortId, ref accountId);

                        if (iShortId == (int)IMIChannelId.ERROR)
                        {
                            return "GARRONOR_SHORTCODE_NO_DEFAULT";
                        }

                        // socialid and mobileno are the trimmed asset and destination for SMS.
                        channelparams.EditKeyValue("socialid", createInfo.AssetId.Trim());
                        channelparams.EditKeyValue("mobileno", createInfo.DestinationId.Trim());
                    }
                    else if (strChannelId == "2")
                    {
                        int iFBId = 0; 
                        string fbPageId = createInfo.AssetId;
                        string strName = (createInfo.NewCustomer != null && !string.IsNullOrEmpty(createInfo.NewCustomer.Name)) ? createInfo.NewCustomer.Name.Trim() : "UNKNOWN";
                        sqlApi.APINewCheckChannelId(usergroupid, teamid, fbPageId, "fb", createInfo.DestinationId, strName, ref iFBId, ref accountId);

                        if (iFBId == (int)IMIChannelId.ERROR)
                        {
                            return "GARRONOR_FBPAGE_NOTFOUND";
                        }

                        channelparams.EditKeyValue("socialid", createInfo.AssetId);
                    }
                    else if (strChannelId == "3")
                    {
                        int iChatId = 0;
                        string strTempName = (createInfo.NewCustomer != null && !string.IsNullOrEmpty(createInfo.NewCustomer.Name)) ? createInfo.NewCustomer.Name.Trim() : "UNKNOWN";
                        sqlApi.APINewCheckChannelId(usergroupid, teamid, createInfo.AssetId.Trim(), "livechat", createInfo.DestinationId.Trim(), strTempName, ref iChatId, ref accountId);

                        if (iChatId == (int)IMIChannelId.ERROR)
                        {
                            return "GARRONOR_WEBCHATINFO_NOTFOUND";
                        }

                        channelparams.EditKeyValue("socialid", createInfo.AssetId);
                        // A missing ThreadId leaves an empty filter rather than null.
                        channelparams.EditKeyValue("filter", createInfo.ThreadId != null ? createInfo.ThreadId : "");                        
                    }
                    else if (strChannelId == "4")
                    {
                        int iTwtId = 0;
                        new SqlProfileActions(workspaceId);
                        string strTempName = (createInfo.NewCustomer != null && !string.IsNullOrEmpty(createInfo.NewCustomer.Name)) ? createInfo.NewCustomer.Name.Trim() : "UNKNOWN";
                        sqlApi.APINewCheckChannelId(usergroupid, teamid, createInfo.AssetId, "twitter", createInfo.DestinationId, strTempName, ref iTwtId, ref accountId);

                        if (iTwtId == (int)IMIChannelId.ERROR)
                        {
                            return "GARRONOR_TWTRINFO_NOTFOUND";
                        }

                        // For the twitter channel socialid is the account id from the check, not
                        // the raw asset.
                        channelparams.EditKeyValue("socialid", accountId);
                    }
                    else if (strChannelId == "5") 
                    {
                        int iEmailId = 0;
                        string srcpage = createInfo.AssetId;
                        string Subject = createInfo.Subject; 
                        // The subject was already required above, so in practice this branch fails
                        // only on an empty asset.
                        if (!string.IsNullOrEmpty(srcpage) && !string.IsNullOrEmpty(Subject))
                        {
                            //do check EMAILid exists
                            string strTempName = (createInfo.NewCustomer != null && !string.IsNullOrEmpty(createInfo.NewCustomer.Name)) ? createInfo.NewCustomer.Name.Trim() : "UNKNOWN";
                            sqlApi.APINewCheckChannelId(usergroupid, teamid, srcpage, "email", createInfo.DestinationId, strTempName, ref iEmailId, ref accountId);
                            if (iEmailId == (int)IMIChannelId.ERROR)
                            {
                                return "GARRONOR_ASSET_NOT_EXIST";
                            }

                            channelparams.EditKeyValue("socialid", accountId);
                            channelparams.EditKeyValue("filter", Subject);
                        }
                        else
                        {
                            return "GARRONOR_CHNL_PARAM_MISMATCH";
                        }
                    }
                    else if (strChannelId == "9")
                    {
                        int iGenericId = 0;
                        string strTempName = (createInfo.NewCustomer != null && !string.IsNullOrEmpty(createInfo.NewCustomer.Name)) ? createInfo.NewCustomer.Name.Trim() : "UNKNOWN";
                        sqlApi.APINewCheckChannelId(usergroupid, teamid, createInfo.AssetId, "generic", createInfo.DestinationId, strTempName, ref iGenericId, ref accountId);

                        if (iGenericId == (int)IMIChannelId.ERROR)
                        {
                            return "GARRONOR_ASSET_NOT_EXIST";
                        }

                        channelparams.EditKeyValue("socialid", createInfo.AssetId);
                    }
                }
                #endregion

                if (bValid)
                {
                    // The lower-cased destination is the account id on every channel, and for
                    // email the subject is written to the filter once more.
                    strAccountId = createInfo.DestinationId.ToLower();
                    if (strChannelId == "5")
                    {
                        channelparams.EditKeyValue("filter", createInfo.Subject);
                    }
                }


                if (bValid)
                {
                    // Same number rule as CreateChat: all digits and a length within
                    // msisdn_min_length and msisdn_max_length, defaulting to 9 and 15.
                    if (strChannelId == "1")
                    {
                        int MoBMinLen = 9; int MoBMaxLen = 15;
                        if ((dtMeta != null) && (dtMeta.Rows.Count > 0))
                        {
                            DataRow[] row = dtMeta.Select("metaname='msisdn_min_length'");
                            if (row.Length > 0)
                            {
                                MoBMinLen = row[0]["metavalue"].ToString().GetInt();
                                if (MoBMinLen == 0)
                                {
                                    MoBMinLen = 9;
                                }
                            }
                            row = dtMeta.Select("metaname='msisdn_max_length'");
                            if (row.Length > 0)
                            {
                                MoBMaxLen = row[0]["metavalue"].ToString().GetInt();
                                if (MoBMaxLen == 0)
                                {
                                    MoBMaxLen = 15;
                                }
                            }
                        }
                        if (Tools.IsNumeric(strAccountId))
                        {
                            if ((strAccountId.Length < MoBMinLen) || (strAccountId.Length > MoBMaxLen))
                            {
                                return "GARRONOR_INVALID_MOBNO";
                            }
                        }
                        else
                        {
                            return "GARRONOR_INVALID_MOBNO";
                        }
                    }
                    if (strChannelId == "5" && !string.IsNullOrEmpty(strAccountId))
                    {
                        if (!Tools.IsValidEmail(strAccountId))
                        {
                            return "GARRONOR_INVALID_EMAIL";
                        }
                    }
                    if (createInfo.Messages != null)
                    {
                        int iMsgState = -1;
                        // State 4, an attachment on SMS, comes only from the ChatMessage validator
                        // used here; -1 after an exception is reported as HAS_SPAM.
                        if (!ValidateMOMTMessage(createInfo.Messages, teamid, strChannelId.GetInt(), ref iMsgState))
                        {
                            if (iMsgState == 1)
                            {
                                return "GARRONOR_MSG_LEN_EXCEED";
                            }
                            else if (iMsgState == 3)
                            {
                                return "GARRONOR_MSG_INVALID_DATE";
                            }
                            else if (iMsgState == 4)
                            {
                                return "GARRONOR_SMS_ATTACHMENTS";
                            }
                            else
                            {
                                return "GARRONOR_HAS_SPAM";
                            }
                        }
                    }

                    // All tags must be known to the team; they are joined with commas for one
                    // CheckTeamTags call.
                    if(createInfo.Tags!=null && createInfo.Tags.Count>0)
                    {
                        if(!_chatRepository.CheckTeamTags(teamid, string.Join(",", createInfo.Tags.ToArray())))
                        {
                            return "GARRONOR_INVALID_TAGS";
                        }
                    }
                    
                }


                #region Perform Chat Duplicate Check
                if (bValid)
                {
                    if (!string.IsNullOrEmpty(createInfo.ChatId))
                    {
                        // The chat id is not trimmed here, so the 50-character limit counts any
                        // surrounding spaces.
                        if (createInfo.ChatId.Length > 50)
                        {
                            return "GARRONOR_CHATID_LENGTH_BADREQUEST";
                        }

                        channelparams.EditKeyValue("caseid", createInfo.ChatId);
                        SqlProfileActions profAction = new SqlProfileActions("");
                        // As in CreateChat, only the result "100" lets a caller-supplied chat id
                        // be used.
                        string tempResp = profAction.CheckCaseID(channelparams);
                        if (tempResp != "100")
                        {
                            return "GARRONOR_CHAT_USED";
                        }
                    }                    
                }
                #endregion


                #region perform Customers Case Duplicate Check and eliminate  Profile Duplicate Check
                if (bValid)
                {
                    // Same automatic id as CreateChat: the team's autocaseprefix upper-cased, or
                    // CS.
                    if (string.IsNullOrEmpty(createInfo.ChatId))
                    {
                        string autoCasePrefix = "CS";
                        try
                        {
                            string tempPrefix = dtTeamMeta.Rows[0]["autocaseprefix"].ToString();
                            autoCasePrefix = !string.IsNullOrEmpty(tempPrefix) ? tempPrefix : "CS";
                        }
                        catch { }

                        createInfo.ChatId = SqlChat.GetAutoCaseID(teamid, autoCasePrefix.ToUpper());
                        channelparams.EditKeyValue("caseid", createInfo.ChatId);
                    }
                }
                #endregion                

                string tempResMob = string.Empty;

                #region channelparams Assign   AccountId and New Customer Profile Validation
                if (bValid)
                {
                    channelparams.EditKeyValue("accountid", strAccountId);

                    // customerid comes from CheckGetCustomerInfo's row when it has one, otherwise
                    // from the account id.
                    if (string.IsNullOrEmpty(channelparams.GetValue("customerid")))
                    {
                        DataTable dtCustDetails2 = sqlApi.CheckGetCustomerInfo(channelparams);
                        if (dtCustDetails2 != null && dtCustDetails2.Rows.Count > 0)
                        {
                            if (string.IsNullOrEmpty(dtCustDetails2.Rows[0]["customerid"].ToString()))
                            {
                                channelparams.EditKeyValue("customerid", channelparams.GetValue("accountid"));
                            }
                            else
                            {
                                channelparams.EditKeyValue("customerid", dtCustDetails2.Rows[0]["customerid"].ToString());
                            }
                        }
                        else
                        {
                            channelparams.EditKeyValue("customerid", channelparams.GetValue("accountid"));
                        }
                    }


                    #region Temporary Check for PSTN
                    // Dictionary.Add throws on an existing key; no earlier step in this method
                    // sets createdby.
                    channelparams.Add("createdby", "CHATAPI");
                    #endregion

                    #region If requestor have new customer profile params eg: customerName then CustomerId,customerName should be from params
                    // New-customer fields override what was derived above: a given id replaces
                    // customerid, the name or UNKNOWN becomes customername, and locale, gender and
                    // profile URL are copied when present.
                    if (createInfo.NewCustomer != null)
                    {
                        if (!string.IsNullOrEmpty(createInfo.NewCustomer.Id)) channelparams.EditKeyValue("customerid", createInfo.NewCustomer.Id.Trim());
                        if (!string.IsNullOrEmpty(createInfo.NewCustomer.Name)) channelparams.EditKeyValue("customername", createInfo.NewCustomer.Name.Trim());
                        else channelparams.EditKeyValue("customername", "UNKNOWN");
                        if (!string.IsNullOrEmpty(createInfo.NewCustomer.Locale)) channelparams.EditKeyValue("locale", createInfo.NewCustomer.Locale.Trim());
                        if (!string.IsNullOrEmpty(createInfo.NewCustomer.Gender)) channelparams.EditKeyValue("gender", createInfo.NewCustomer.Gender.Trim());
                        if (!string.IsNullOrEmpty(createInfo.NewCustomer.ProfileUrl)) channelparams.EditKeyValue("profilepic", createInfo.NewCustomer.ProfileUrl.Trim());
                    }
                    #endregion     
                }
                #endregion

                #region Assignee Validation
                if (bValid)
                {
                    string caseResp = "0";
                    string caseDesc = string.Empty;
                    string assigneename = string.Empty;
                    string assigneId = string.Empty;
                    bool isAssigneeValid = false;
                    if (!string.IsNullOrEmpty(createInfo.Assignee))
                    {
                        // A missing assignee returns its key at once; nothing has been created at
                        // this point.
                        isAssigneeValid = sqlApi.APICheckAssigneeExists(usergroupid, createInfo.Assignee, ref assigneename, ref assigneId);
                        if (!isAssigneeValid)
                        {
                            TextLog.Info("", "garronor", "Asignee (" + createInfo.Assignee + ") is not exists");
                            return "GARRONOR_ASSIGNEE_NOT_EXISTS";
                        }

                    }
                #endregion

                #region Assign to Agent Creation
                    if (isAssigneeValid)
                    {                       
                        string ishaschatRole = "-10";
                        int assignerole = sqlApi.CheckAssigneeRole(usergroupid, teamid, assigneename, ref ishaschatRole);
                        if (assignerole > 0)
                        {
                            // The active log entry is written right after the insert, before any
                            // message is saved, so it stays even if a later message save deletes
                            // the chat.
                            tempResMob = sqlApi.APINewInsertCustomerProfile(channelparams, assigneename, (int)IMIChatStatus.CHAT_ACTIVE, out caseResp, out caseDesc);
                            if (caseResp != "0")
                            {
                                SqlChatLogActions.ChatActive(usergroupid, teamid, caseResp.GetLong(), assigneename, "Chat created and added to active  by chatapi", CustomTime.Get());
                            }

                        }
                        else
                        {
                            // "-1" from the role check means the agent is not accepting chats; any
                            // other non-positive result is reported as a missing role.
                            if (ishaschatRole == "-1")
                            {
                                TextLog.Info("", "garronor", "Asignee (" + createInfo.Assignee + ") is not accepting chats");
                                return "GARRONOR_ASSIGNEE_NOT_ACCEPTCHATS";
                            }
                            else
                            {
                                TextLog.Info("", "garronor", "Asignee (" + createInfo.Assignee + ") is not exists");
                                return "GARRONOR_ASSIGNEE_ROLENOT_EXISTS";
                            }
                        }
                    }
                #endregion

                #region Assign to Queue
                    else
                    {
                        // Without an assignee the chat is created queued under New Conversation
                        // and logged as queued at once.
                        tempResMob = sqlApi.APINewInsertCustomerProfile(channelparams, "New Conversation", (int)IMIChatStatus.CHAT_TRANSFER, out caseResp, out caseDesc);
                        if (caseResp != "0")
                        {
                            SqlChatLogActions.ChatQueued(usergroupid, teamid, caseResp.GetLong(), "ChatAPI", "Chat created and added to queue ", CustomTime.Get());
                        }

                    }
                #endregion

                #region Chat Response
                    // Tags are added and logged only when AddChatTags reports success; other
                    // details are inserted one by one, and failures are only logged.
                    if (caseResp != "0")
                    {
                        if (createInfo.Tags != null && createInfo.Tags.Count>0)
                        {
                            if (_chatRepository.AddChatTags(teamid, caseResp,string.Join(",", createInfo.Tags.ToArray())))
                            {
                                SqlChatLogActions.ChatTaggedAdded(usergroupid, teamid, caseResp.GetLong(), "ChatAPI", string.Join(",", createInfo.Tags.ToArray()), CustomTime.Get());
                            }
                        }
                        if (createInfo.Other_details != null)
                        {
                            foreach (KeyValuePair<string, string> uploadTag in createInfo.Other_details)
                            {
                                try
                                {
                                    sqlApi.APIInsertUploadUserDetails(teamid, caseResp, uploadTag.Key, uploadTag.Value, "CHATAPI");
                                }
                                catch (Exception ex)
                                {
                                    TextLog.Error("", "garronor", "customtags :error::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                                }
                            }
                        }

                        bool bChatSuccess = true;

                        if (createInfo.Messages != null && createInfo.Messages.Count > 0)
                        {

                            // Sorted by Timestamp so that messages are stored oldest first.
                            createInfo.Messages = createInfo.Messages.OrderBy(c => c.Timestamp).ToList();
                            List<APIAttachment> attachmentList = null;
                            foreach (ChatMessage chatMsg in createInfo.Messages)
                            {
                                // A new list per message holds at most its single Attachment, so
                                // one message's attachment never carries over to the next.
                                attachmentList = new List<APIAttachment>();
                                string msgType = chatMsg.Type.ToString().ToLower();;
                                if (msgType == "inbound") { msgType = "MO"; }
                                if (msgType == "outbound") { msgType = "MT"; }
                                // announcement messages are stored with the type LOG, besides the
                                // MO and MT mapping.
                                if (msgType == "announcement") { msgType = "LOG"; }

                                if (chatMsg.Attachment != null)
                                {                                   
                                        attachmentList.Add(new APIAttachment { Type = chatMsg.Attachment.Type, Url = chatMsg.Attachment.Url });                                   
                                }
                             
                                DateTime messageTimeStamp = Convert.ToDateTime(chatMsg.Timestamp);
                                messageTimeStamp = CustomTime.GetServerDateTime("UTC", messageTimeStamp);

                                // A null Text is passed as an empty string; the sender is the team
                                // row's SHORTCODE and the number slot is the account id.
                                long lSaveMTStatus = SaveMT(teamid, usergroupid, "", strChannelId.GetInt(), caseResp, dtTeamMeta.Rows[0]["SHORTCODE"].ToString(), createInfo.ChatId,
                                    strAccountId, chatMsg.Text ?? "", msgType, messageTimeStamp, dtMeta, "", attachmentList);

                                // 0, 2 and 3 delete the chat and set the key; other values keep
                                // the loop going.
                                if (lSaveMTStatus != 1)
                                {
                                    if (lSaveMTStatus == 0)
                                    {
                                        DeleteChatId(caseResp.GetLong());
                                        errorNo = "GARRONOR_INTERNAL_ERROR";
                                        bChatSuccess = false;
                                        break;
                                    }
                                    else if (lSaveMTStatus == 2)
                                    {
                                        DeleteChatId(caseResp.GetLong());
                                        errorNo = "GARRONOR_HAS_SPAM";
                                        bChatSuccess = false;
                                        break;
                                    }
                                    else if (lSaveMTStatus == 3)
                                    {
                                        DeleteChatId(caseResp.GetLong());
                                        errorNo = "GARRONOR_INTERNAL_ERROR";
                                        bChatSuccess = false;
                                        break;
                                    }
                                }

                            }
                        }

                        // Only a fully stored chat is broadcast to the agent's active list or the
                        // queue and gets the created trigger; the returned key becomes
                        // CHAT_CREATED.
                        if (bChatSuccess)
                        {                           
                            if (isAssigneeValid)
                            {
                                ChatBroadcaster.Add2Active(usergroupid, teamid, caseResp, assigneId.GetLong(), true);
                            }
                            else
                            {
                                ChatBroadcaster.Add2Q(usergroupid, teamid, caseResp);
                            }

                            SqlEventRules.SaveTriggerOnChatCreated(caseResp.GetLong(), teamid, "New Conversation", "api");

                            CreateChatResponse resp = new CreateChatResponse();
                            resp.chatid = createInfo.ChatId;
                            errorNo = "GARRONOR_CHAT_CREATED";
                        }
                        else
                        {
                            // The chat is deleted again after a failed save, and errorNo keeps the
                            // key set inside the loop.
                            DeleteChatId(caseResp.GetLong());
                        }
                    }
                    else if (tempResMob == "102")
                    {
                        // caseDesc from the insert is handed back through errorMsg for the caller
                        // to show with the key.
                        errorNo = "GARRONOR_ACTIVECHAT_EXISTS";
                        errorMsg = caseDesc;
                    }
                    else if (tempResMob == "103")
                    { 
                        errorNo = "GARRONOR_CHATID_EXISTS";                       
                    }
                    else
                    {
                        errorNo = "GARRONOR_INTERNAL_ERROR";
                        TextLog.Info("", "garronor", "caseResp:" + tempResMob + " | CHAT CREATION FAILED NEAR PROCEDURE CHECK");                        
                    }
                }

                #endregion
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as INTERNAL_ERROR; a chat created before it
                // is not deleted by this handler.
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                errorNo = "GARRONOR_INTERNAL_ERROR";                
            }
            finally
            {
                dtTeamMeta = null; dtMeta = null;
                _chatRepository = null; sqlApi = null; 
            }

            return errorNo;
        }

        /// <summary>
        /// Updates an existing chat identified by convid and returns a message key. A request with
        /// only other details just inserts them against the chat id found for convid. Otherwise the
        /// assignee and status rules are checked, and UpdatechatStatus applies the change,
        /// returning 100 for success or 101 to 107 for refusals. After a success, log entries,
        /// live-list moves and triggers follow the previous and new status.
        /// </summary>
        public string UpdateChat_v2(string convid, UpdateChatDetails chatInfo, TeamInfo teaminfo)
        {
            int usergroupid = 0;
            int teamid = 0;
            string retResp = string.Empty;
            SqlChatApiActions sqlApi = new SqlChatApiActions();
            ChatRepository _chatRepository = new ChatRepository();
            DataSet dsTeamMeta = null; DataTable dtTeamMeta = null; DataTable dtMeta = null;
            
            try
            {
                if (teaminfo == null)
                {
                    return "GARRONOR_TEAMINFO_NOTFOUND";
                }

                if (teaminfo != null)
                {
                    teamid = teaminfo.teamid;
                    usergroupid = teaminfo.usergroupid;

                    dsTeamMeta = new DataSet();
                    // Same two-table team read as CreateChat_v2, and both tables must have rows.
                    dsTeamMeta = _chatRepository.GetTeamDetails(teamid, usergroupid);

                    if (dsTeamMeta.Tables.Count != 2)
                    {
                        return "GARRONOR_TEAMINFO_NOTFOUND";
                    }
                    dtTeamMeta = dsTeamMeta.Tables[0];
                    dtMeta = dsTeamMeta.Tables[1];

                    if ((dtTeamMeta == null) || (dtTeamMeta.Rows.Count == 0) || (dtMeta == null) || (dtMeta.Rows.Count == 0))
                    {
                        return "GARRONOR_TEAMINFO_NOTFOUND";
                    }
                }
                else
                {
                    return "GARRONOR_TEAMINFO_NOTFOUND";
                }

                // A request with no status, alias, assignee, tags or other details is rejected as
                // EMPTY_DATAFIELDS.
                if(string.IsNullOrEmpty(chatInfo.Status) && string.IsNullOrEmpty(chatInfo.AliasId) && string.IsNullOrEmpty(chatInfo.Assignee))
                {
                    if(chatInfo.Tags == null || chatInfo.Tags.Count == 0 )
                    {
                        if(chatInfo.Other_details == null ||  chatInfo.Other_details.Count == 0)
                        {
                            return "GARRONOR_EMPTY_DATAFIELDS";
                        }
                    }
                }

                if (!string.IsNullOrEmpty(chatInfo.Status))
                {
                    //with ACD enabled the status cannot be set to archived through the API
                    DataRow[] rowItem = dtMeta.Select("metaname='ENABLE_ACD' and metavalue='1'");

                    if (rowItem != null && rowItem.Count()>0 && ChatStatus.archived.GetDisplayName().ToLower() == chatInfo.Status.ToLower())
                    {
                        retResp = "GARRONOR_ACD_INVALID_STATUS"; return "GARRONOR_ACD_INVALID_STATUS";
                    }

                    // Status names are compared with the ChatStatus display names ignoring case;
                    // setting a chat active needs an assignee.
                    if (chatInfo.Status.ToLower() == ChatStatus.active.GetDisplayName().ToLower() && string.IsNullOrEmpty(chatInfo.Assignee))
                    {
                        retResp = "GARRONOR_ASSIGNE_REQUIRED"; return retResp;
                    }
                }


                // Tags are checked before any update so that an unknown tag leaves the chat
                // untouched.
                if (chatInfo.Tags != null && chatInfo.Tags.Count >0 )
                {

                    if (!_chatRepository.CheckTeamTags(teamid, string.Join(",", chatInfo.Tags.ToArray())))
                    {
                        retResp = "GARRONOR_INVALID_TAGS";
                        return retResp;
                    }
                }

                // When only other details are present, they are stored against the numeric chat id
                // found for convid and the method returns without touching status or tags;
                // CHAT_NOTEXISTS when no id is found.
                if(string.IsNullOrEmpty(chatInfo.Status) && string.IsNullOrEmpty(chatInfo.AliasId) && string.IsNullOrEmpty(chatInfo.Assignee))
                {
                    if(chatInfo.Tags == null || chatInfo.Tags.Count == 0 )
                    {
                        if(chatInfo.Other_details != null || chatInfo.Other_details.Count >0)
                        {
                            long existingChatId = 0;
                            existingChatId = _chatRepository.GetChatIdByConvid(teamid, convid);

                            if (existingChatId > 0)
                            {
                                foreach (KeyValuePair<string, string> uploadTag in chatInfo.Other_details)
                                {
                                    try
                                    {
                                        sqlApi.APIInsertUploadUserDetails(teamid, existingChatId.ToString(), uploadTag.Key, uploadTag.Value, "CHATAPI");
                                    }
                                    catch (Exception ex)
                                    {
                                        TextLog.Error("", "garronor", "customtags :error::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                                    }
                                }
                                retResp = "GARRONOR_CHAT_UPDATED";
                            }
                            else
                            {
                                retResp = "GARRONOR_CHAT_NOTEXISTS";
                            }

                            return retResp;
                        }
                    }
                }

                // One-element array so that APICheckAssigneeExists can write the assignee's name
                // into element 0 by ref; that name then goes to CheckAssigneeRole.
                string[] assigneTagskeymapping = { "" };
                long chatId = 0;
                int prevstatus = 0;
                string Ofassignedto = string.Empty;
                string assigneId = "";
                string streason = string.Empty;
                bool isAssigneeValid = false;

                #region Assignee Validation
                // The assignee is checked only when the status is active. An assignee sent without
                // any status is refused just below with STATUS_REQUIRED.
                if (!string.IsNullOrEmpty(chatInfo.Assignee) && !string.IsNullOrEmpty(chatInfo.Status) && chatInfo.Status.ToLower() == ChatStatus.active.GetDisplayName().ToLower())
                {
                    isAssigneeValid = sqlApi.APICheckAssigneeExists(usergroupid, chatInfo.Assignee, ref assigneTagskeymapping[0], ref assigneId);
                    if (!isAssigneeValid)
                    {
                        retResp = "GARRONOR_ASSIGNEE_NOT_EXISTS"; return retResp;

                    }
                    else
                    {
                        if (isAssigneeValid)
                        {
                            string ishaschatRole = "-10";
                            int assignerole = sqlApi.CheckAssigneeRole(usergroupid, teamid, assigneTagskeymapping[0], ref ishaschatRole);
                            if (assignerole <= 0)
                            {
                                if (ishaschatRole == "-1")
                                {
                                    retResp = "GARRONOR_ASSIGNEE_NOT_ACCEPTCHATS"; return retResp;
                                }
                                else
                                {
                                    retResp = "GARRONOR_ASSIGNEE_ROLENOT_EXISTS"; return retResp;
                                }
                            }
                        }
                    }
                }

                #region Assignee is given but status is missing in the request

                if (!string.IsNullOrEmpty(chatInfo.Assignee) && string.IsNullOrEmpty(chatInfo.Status))
                {
                    retResp = "GARRONOR_STATUS_REQUIRED";
                    return retResp;
                }
                #endregion
                #endregion



                #region Chat Status Validation
                // UpdatechatStatus applies the status, assignee, alias and tag changes. It returns
                // the numeric chat id, the previous status, the previous assignee and a reason
                // string through ref parameters; streason is later logged as the removed tags.
                int ires = _chatRepository.UpdatechatStatus(teamid, convid, chatInfo, ref chatId, ref prevstatus, ref Ofassignedto, ref streason);
                if (ires == 100)
                {
                    //if prev status closed means could be reopen
                   
                    if (!string.IsNullOrEmpty(chatInfo.Status))
                    {
                        // The follow-up depends on the previous status. A closed chat gets a
                        // reopen entry and trigger plus an entry for the new state. A queued chat
                        // is removed from the queue. An active chat is removed from the previous
                        // agent's active list with a popup|convid notice.
                        if (prevstatus == (int)IMIChatStatus.CHAT_CLOSED)
                        {
                            SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat was REOPENED by ChatAPI", CustomTime.Get(), 1);
                            if (chatInfo.Status.ToLower() == ChatStatus.active.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI",  "Chat  assigned to " + chatInfo.Assignee + " by ChatAPI", CustomTime.Get(), 1);
                            }
                            else if (chatInfo.Status.ToLower() == ChatStatus.transferchat.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI",  "Chat was kept in QUEUE by ChatAPI", CustomTime.Get(), (int)IMIChatStatus.CHAT_TRANSFER);
                            }
                            else if (chatInfo.Status.ToLower() == ChatStatus.archived.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat was kept ONHOLD by ChatAPI", CustomTime.Get(), 2);
                            }
                            SqlEventRules.SaveTriggerOnChatIsReopened(chatId, teamid, "api");
                        }
                        if(prevstatus == (int)IMIChatStatus.CHAT_TRANSFER)
                        {
                            if (chatInfo.Status.ToLower() == ChatStatus.active.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat assigned to " + chatInfo.Assignee +" by ChatAPI", CustomTime.Get(), 1);
                            }
                            else if (chatInfo.Status.ToLower() == ChatStatus.archived.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "chat was kept ONHOLD by ChatAPI", CustomTime.Get(), 3);
                            }
                            else if (chatInfo.Status.ToLower() == ChatStatus.closed.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat is closed", CustomTime.Get(), 2);
                            }
                            ChatBroadcaster.RemoveFromQ(usergroupid, teamid, chatId.ToString());
                        }

                        if (prevstatus == (int)IMIChatStatus.CHAT_ARCHIVE)
                        {
                            if (chatInfo.Status.ToLower() == ChatStatus.active.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat assigned to " + chatInfo.Assignee + " by ChatAPI", CustomTime.Get(), (int)IMIChatStatus.CHAT_ACTIVE);
                            }
                            else if (chatInfo.Status.ToLower() == ChatStatus.transferchat.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat was kept in QUEUE by ChatAPI", CustomTime.Get(), (int)IMIChatStatus.CHAT_TRANSFER);
                            }
                            else if (chatInfo.Status.ToLower() == ChatStatus.closed.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat was closed by ChatAPI", CustomTime.Get(), 2);
                            }
                        }

                        if (prevstatus == (int)IMIChatStatus.CHAT_ACTIVE)
                        {
                            if (chatInfo.Status.ToLower() == ChatStatus.active.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat  assigned to " + chatInfo.Assignee + " by ChatAPI", CustomTime.Get(), (int)IMIChatStatus.CHAT_ACTIVE);
                            }
                            if (chatInfo.Status.ToLower() == ChatStatus.archived.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat was kept ONHOLD by ChatAPI", CustomTime.Get(), (int)IMIChatStatus.CHAT_ACTIVE);
                            }
                            else if (chatInfo.Status.ToLower() == ChatStatus.transferchat.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat kept in Queue by ChatAPI", CustomTime.Get(), (int)IMIChatStatus.CHAT_TRANSFER);
                            }
                            else if (chatInfo.Status.ToLower() == ChatStatus.closed.GetDisplayName().ToLower())
                            {
                                SqlChatLogActions.ChatTransfered(usergroupid, teamid, chatId, "ChatAPI", "Chat was CLOSED by ChatAPI", CustomTime.Get(), (int)IMIChatStatus.CHAT_CLOSED);
                            }
                            // Ofassignedto, returned by UpdatechatStatus, names the agent whose
                            // active list loses the chat.
                            ChatBroadcaster.RemoveFromActive(usergroupid, teamid, chatId.ToString(), Ofassignedto.GetLong(), "popup|" + convid);

                        }

                        // After leaving the old state the chat enters the new one: the new agent's
                        // active list, the released trigger, the queue, or the closed trigger.
                        if (chatInfo.Status.ToLower() == ChatStatus.active.GetDisplayName().ToLower())
                        {
                            // assigneId was set only by the assignee check above, which runs only
                            // for the active status.
                            ChatBroadcaster.Add2Active(usergroupid, teamid, chatId.ToString(), assigneId.GetLong(), true);
                        }

                        if (chatInfo.Status.ToLower() == ChatStatus.archived.GetDisplayName().ToLower())
                        {
                            SqlEventRules.SaveTriggerOnChatReleased(chatId, "api", teamid, "ChatAPI");

                        }

                        if (chatInfo.Status.ToLower() == ChatStatus.transferchat.GetDisplayName().ToLower())
                        {
                            ChatBroadcaster.Add2Q(usergroupid, teamid, chatId.ToString());
                        }

                        if (chatInfo.Status.ToLower() == ChatStatus.closed.GetDisplayName().ToLower())
                        {
                            SqlEventRules.SaveTriggerOnChatClosed(chatId, "api", teamid, "ChatAPI");
                        }
                    }

                    // Tag changes are logged whenever tags were sent: removed tags from streason
                    // first, then the new list.
                    if (chatInfo.Tags != null && chatInfo.Tags.Count >0 )
                    {
                        if(!string.IsNullOrEmpty(streason))
                        {
                            SqlChatLogActions.ChatTaggedRemoved(usergroupid, teamid, chatId, "ChatAPI",streason, CustomTime.Get());
                        }
                        SqlChatLogActions.ChatTaggedAdded(usergroupid, teamid, chatId, "ChatAPI", string.Join(",", chatInfo.Tags.ToArray()), CustomTime.Get());
                    }
                    retResp = "GARRONOR_CHAT_UPDATED";
                }
                else if (ires == 101)
                {
                    retResp = "GARRONOR_CHAT_NOTEXISTS";
                }
                else if (ires == 102)
                {
                    retResp = "GARRONOR_ANOTHER_CHAT_ISACTIVE";
                }
                else if (ires == 103)
                {
                    retResp = "GARRONOR_ALREADY_CHAT_ASSIGNED";
                }
                else if (ires == 104)
                {
                    retResp = "GARRONOR_ALIAS_CHATID_EXISTS";
                }
                else if (ires == 105)
                {
                    retResp = "GARRONOR_CHAT_TRANSFER_STATE";
                }
                else if (ires == 106)
                {
                    retResp = "GARRONOR_INVALID_TAGS";
                }
                else if (ires == 107)
                {
                    retResp = "GARRONOR_CHAT_SAME_STATUS";
                }
                #endregion               


                return retResp;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as INTERNAL_ERROR; the finally block only
                // clears the local references.
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                retResp = "GARRONOR_INTERNAL_ERROR"; return retResp;
            }
            finally
            {
                dtTeamMeta = null; dtMeta = null;
                _chatRepository = null; sqlApi = null;
            }
        }
        /// <summary>
        /// Appends ChatMessage items to an existing chat found by convId within the team. After
        /// ValidateMOMTMessage passes, each message is saved through SaveMT in list order, and MO
        /// and MT messages are then passed to the content triggers with the returned history id.
        /// Once all are saved, the chat's agent is told to reload it. A save returning 0 stops the
        /// loop with INTERNAL_ERROR, and earlier messages stay saved.
        /// </summary>
        public string AppendMessages_V2(string convId, List<ChatMessage> momtmsg, TeamInfo teaminfo)
        {
            SqlChatApiActions sqlChatApi = new SqlChatApiActions();
            ChatRepository _chatRepository = new ChatRepository();

            try
            {

                if (teaminfo == null)
                {
                    return "GARRONOR_TEAMINFO_NOTFOUND";
                }
                long chatid = 0;

                int etype = -1;
                int iChannel = 0;
                string MobileNo = "";
                int userId = 0;
                // The chat row supplies the numeric chat id, channel, MOBILENO and the USERID that
                // is notified at the end; etype explains a missing row.
                DataTable dtChatDetails = _chatRepository.GetChatInfo(convId, teaminfo.teamid, ref etype);
                if (dtChatDetails != null && dtChatDetails.Rows.Count > 0)
                {
                    bool bChatSuccess = true;

                    int iState = -1;
                    iChannel = dtChatDetails.Rows[0]["channelid"].ToString().GetInt();
                    chatid = dtChatDetails.Rows[0]["chatid"].ToString().GetLong();
                    MobileNo = dtChatDetails.Rows[0]["MOBILENO"].ToString();
                    userId = dtChatDetails.Rows[0]["USERID"].ToString().GetInt();


                    DateTime dtCreated = CustomTime.Set();

                    // Unlike CreateChat_v2 the list is not sorted, so messages are stored in the
                    // order received.
                    if (ValidateMOMTMessage(momtmsg, teaminfo.teamid, iChannel, ref iState))
                    {
                        {
                            List<APIAttachment> attachmentList = new List<APIAttachment>();
                            foreach (ChatMessage chatMsg in momtmsg)
                            {
                                // A new list per message holds at most its one Attachment, as in
                                // CreateChat_v2.
                                attachmentList = new List<APIAttachment>();
                                string msgType = chatMsg.Type.ToString().ToLower(); ;
                                if (msgType == "inbound") { msgType = "MO"; }
                                if (msgType == "outbound") { msgType = "MT"; }
                                if (msgType == "announcement") { msgType = "LOG"; }

                                if (chatMsg.Attachment != null)
                                {
                                    attachmentList.Add(new APIAttachment { Type = chatMsg.Attachment.Type, Url = chatMsg.Attachment.Url });
                                }

                                // An empty or null text is stored as an empty string.
                                chatMsg.Text = string.IsNullOrEmpty(chatMsg.Text) ? "": chatMsg.Text;

                                DateTime messageTimeStamp = Convert.ToDateTime(chatMsg.Timestamp);
                                messageTimeStamp = CustomTime.GetServerDateTime("UTC", messageTimeStamp);

                                // No sender id and no metadata table are passed; the chat's mobile
                                // number fills the number slot.
                                long lSaveMTStatus = SaveMT(teaminfo.teamid, teaminfo.usergroupid, "", iChannel, chatid.ToString(), "", convId,
                                    MobileNo, chatMsg.Text, msgType, messageTimeStamp, null, "", attachmentList);

                                // Only 0 counts as a failed save here; any other value is treated
                                // as the history id.
                                if (lSaveMTStatus == 0)
                                {
                                    bChatSuccess = false;
                                    break;
                                }
                                // MO messages fire the MO-content trigger with the chat id and
                                // history id, and MT messages the MT-content trigger; LOG messages
                                // fire neither.
                                if (msgType.ToUpper() == "MO")
                                {
                                    SqlEventRules.SaveTriggerOnMOContains(chatid, lSaveMTStatus, teaminfo.teamid, chatMsg.Text, "api");
                                }
                                else if (msgType.ToUpper() == "MT")
                                {
                                    SqlEventRules.SaveTriggerOnMTContains(lSaveMTStatus, teaminfo.teamid, chatMsg.Text, "ChatAPI", "api");
                                }


                            }
                        }
                        if (bChatSuccess)
                        {
                            // The agent notice is sent once after the whole list is stored, not
                            // per message.
                            ChatBroadcaster.Notify2Agent(teaminfo.usergroupid, teaminfo.teamid, userId, chatid.ToString(), "relaodchatmsg", "relaodchat");
                            return "GARRONOR_APPEND_MSG_SUCCESS";
                        }
                        return "GARRONOR_INTERNAL_ERROR";

                    }
                    else
                    {
                        if (iState == 1)
                        {
                            // The length failure appends the configured CHAT_CHAR_LIMIT_<channel>
                            // value after a |, e.g. GARRONOR_MSG_LEN_EXCEED|160 if the limit were
                            // 160.
                            return "GARRONOR_MSG_LEN_EXCEED" + "|" + ConfigHandler.GetConfigValue("CHAT_CHAR_LIMIT_" + iChannel);
                        }
                        else if (iState == 4)
                        {
                            return "GARRONOR_SMS_ATTACHMENTS";
                        }
                        else if (iState == 3)
                        {
                            return "GARRONOR_MSG_INVALID_DATE";
                        }
                        else if (iState == 2)
                        {
                            return "GARRONOR_HAS_SPAM";
                        }
                        else
                        {
                            return "GARRONOR_INTERNAL_ERROR";
                        }
                    }
                }
                else
                {
                    // Unlike SendMessage, an etype of 2 is reported here as INVALID_CHANNEL.
                    if (etype == 1)
                    {
                        return "GARRONOR_CHAT_NOTEXISTS";
                    }
                    else if (etype == 2)
                    {
                        return "GARRONOR_INVALID_CHANNEL";
                    }
                    else
                    {
                        TextLog.Info(workspaceId, "garronor", "CHAT DETAILS NOT FOUND:" + convId + ":TEAMID:" + teaminfo.teamid);
                        return "GARRONOR_INTERNAL_ERROR";
                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception, including a null message list, is logged and reported as
                // INTERNAL_ERROR.
                TextLog.Error(workspaceId, "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                return "GARRONOR_INTERNAL_ERROR";
            }
        }
        #endregion
    }
}
