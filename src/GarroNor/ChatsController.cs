/*
 * Serves the chat HTTP endpoints in two styles that share no state apart from the injected
 * repository. The unversioned routes read an object stored under "teaminfo" in the request
 * properties. They pass it to a new APIChatInfo and wrap the result through APICommon.SetResponse,
 * or return a looked-up error message when it is absent. The "v2.0" routes check the body and
 * model state first, then get the team through Request.GetTeamInfo. They call APIChatInfo or
 * IChatRepository and turn the string result code into a response with Request.Response or
 * Request.ErrorResult. In the v2.0 routes, any exception is reported under a fixed failure code
 * for that action.
 */
using Autofac.Integration.WebApi;
using ELLERIXChat.Classes;
using ELLERIXChat.Contract;
using ELLERIXChat.Model;
using ELLERIXChat.SqlWrapper;
using GarroNor.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;
using System.Web.Http.Results;
using System.Web.Http.Tracing;
using Swashbuckle.Swagger.Annotations;

namespace GarroNor
{
    /// <summary>
    /// Allows cross-origin calls from any origin, with any header and any method, for every action
    /// in this controller.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class ChatsController : ApiController
    {
        /// <summary>
        /// Set once by constructor injection. Only the v2.0 actions use it, to list chats, to read
        /// one chat, and to reload a chat after a create or update succeeds.
        /// </summary>
        private readonly IChatRepository _chatRepository;
        public ChatsController(IChatRepository chatRepository)
        {
            _chatRepository = chatRepository;
        }
        [ValidateModel]
        [HttpPost]
        [Route("conversation")]
        [TokenAuthorize]
        public APIResponse CreateChat([FromBody]CreateChat chat)
        {
            // When "teaminfo" is missing, this default APIResponse is returned unchanged, with no
            // error code filled in.
            APIResponse apiResponse = new APIResponse();
            object teaminfo = null;
            // TryGetValue leaves teaminfo null when the key is absent, so the branch below is
            // skipped rather than throwing.
            this.Request.Properties.TryGetValue("teaminfo", out teaminfo);
            if (teaminfo != null)
            {
                APIChatInfo apiChatInfo = new APIChatInfo();
                // The cast throws InvalidCastException if the stored value is not a TeamInfo.
                apiResponse = apiChatInfo.CreateChat(chat, (TeamInfo)teaminfo);
            }
            return apiResponse;
        }

        [TokenAuthorize]
        [ValidateModel]
        [HttpPost]
        [Route("conversation/{chatid}")]
        public APIResponse Conversation(string chatid, [FromBody]MOMessageList messages)
        {
            // Both a null message body and a missing "teaminfo" fall through to this default
            // APIResponse.
            APIResponse apiResponse = new APIResponse();
            if (messages != null)
            {
                object teaminfo = null;
                this.Request.Properties.TryGetValue("teaminfo", out teaminfo);
                if (teaminfo != null)
                {
                    APIChatInfo apiChatInfo = new APIChatInfo();
                    // The chat id comes only from the route; the message list is passed on as it
                    // was bound from the body.
                    apiResponse = apiChatInfo.SendMessage(chatid, messages, (TeamInfo)teaminfo);
                }
            }
            return apiResponse;
        }

        [Route("conversation")]
        [ActionName("conversation")]
        [TokenAuthorize]
        [HttpGet]
        [ValidateModel]
        public RequestResponse<List<Conversation>> GetConversations()
        {
            // paResponse only builds the typed envelope, and requestResponse holds whichever
            // branch's result is returned.
            APICommon<List<Conversation>> paResponse = new APICommon<List<Conversation>>();
            RequestResponse<List<Conversation>> requestResponse = new RequestResponse<List<Conversation>>();
            object teaminfo = null;
            this.Request.Properties.TryGetValue("teaminfo", out teaminfo);
            if (teaminfo != null)
            {
                APIResponse chatResult = new APIResponse();
                APIChatInfo apiChatInfo = new APIChatInfo();
                chatResult = apiChatInfo.GetConversationsList((TeamInfo)teaminfo);
                // The HTTP status passed here is always OK, while the outcome is carried in
                // chatResult.statusCode and description. The cast gives null for a null response
                // and throws if response holds another type.
                requestResponse = paResponse.SetResponse(chatResult.statusCode, (int)HttpStatusCode.OK, chatResult.description, (List<Conversation>)chatResult.response);
            }
            else
            {
                // The missing-team error text, code and HTTP status are looked up by key in
                // English, and the envelope carries no payload.
                MessageProp msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_TEAMINFO", (int)eLanguage.ENG);
                requestResponse = paResponse.SetResponse(msgProp.MessageCode.ToString(), msgProp.HttpStatusCode, msgProp.Message, null);
            }
            return requestResponse;
        }

        [Route("conversation/{chatid}")]
        [ActionName("conversation")]
        [TokenAuthorize]
        [HttpGet]
        [ValidateModel]
        public RequestResponse<ChatConversation> GetConversations(string chatid)
        {
            // Same pattern as the list overload above, but it returns one ChatConversation
            // selected by the route's chat id.
            APICommon<ChatConversation> paResponse = new APICommon<ChatConversation>();
            RequestResponse<ChatConversation> requestResponse = new RequestResponse<ChatConversation>();
            object teaminfo = null;
            this.Request.Properties.TryGetValue("teaminfo", out teaminfo);
            if (teaminfo != null)
            {
                APIResponse chatResult = new APIResponse();
                APIChatInfo apiChatInfo = new APIChatInfo();
                chatResult = apiChatInfo.GetConversation(chatid, (TeamInfo)teaminfo);
                // As with the list, the envelope's HTTP status is fixed at OK and the result code
                // comes from chatResult.statusCode.
                requestResponse = paResponse.SetResponse(chatResult.statusCode, (int)HttpStatusCode.OK, chatResult.description, (ChatConversation)chatResult.response);
            }
            else
            {
                MessageProp msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_TEAMINFO", (int)eLanguage.ENG);
                requestResponse = paResponse.SetResponse(msgProp.MessageCode.ToString(), msgProp.HttpStatusCode, msgProp.Message, null);
            }
            return requestResponse;
        }


        [Route("{channel}/conversation/{userid}")]
        [TokenAuthorize]
        [HttpGet]
        [ValidateModel]
        public RequestResponse<ChatConversation> GetConversations(string channel, string userid)
        {
            // chatResult and msgProp are declared up front because either branch below may set
            // requestResponse.
            APICommon<ChatConversation> paResponse = new APICommon<ChatConversation>();
            RequestResponse<ChatConversation> requestResponse = new RequestResponse<ChatConversation>();
            APIResponse chatResult = new APIResponse();
            MessageProp msgProp = null;
            object teaminfo = null;
            this.Request.Properties.TryGetValue("teaminfo", out teaminfo);
            if (teaminfo != null)
            {
                APIChatInfo apiChatInfo = new APIChatInfo();
                // Both route values must be non-empty. If either is null or "", the
                // GARRONOR_CHAT_VALID12 message is returned instead of querying.
                if (!string.IsNullOrEmpty(channel) && !string.IsNullOrEmpty(userid))
                {
                    // This overload of GetConversation looks the conversation up by channel and
                    // user id, not by chat id.
                    chatResult = apiChatInfo.GetConversation(channel, userid, (TeamInfo)teaminfo);
                    requestResponse = paResponse.SetResponse(chatResult.statusCode, (int)HttpStatusCode.OK, chatResult.description, (ChatConversation)chatResult.response);
                }
                else
                {
                    msgProp = SqlChatActions.GetErrorMessage("GARRONOR_CHAT_VALID12", (int)eLanguage.ENG);
                    requestResponse = paResponse.SetResponse(msgProp.MessageCode.ToString(), msgProp.HttpStatusCode, msgProp.Message, null);
                }
            }
            else
            {
                msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_TEAMINFO", (int)eLanguage.ENG);
                requestResponse = paResponse.SetResponse(msgProp.MessageCode.ToString(), msgProp.HttpStatusCode, msgProp.Message, null);
            }
            return requestResponse;
        }

        #region Patch
        [TokenAuthorize]
        [HttpPost]
        [Route("status/{chatid}")]
        public RequestResponse<ChatStatusResponse> UpdateStatus(string chatid, [FromBody] ChatStatusResponse chatstatus)
        {
            APICommon<ChatStatusResponse> paResponse = new APICommon<ChatStatusResponse>();
            RequestResponse<ChatStatusResponse> requestResponse = new RequestResponse<ChatStatusResponse>();
            object teaminfo = null;
            this.Request.Properties.TryGetValue("teaminfo", out teaminfo);
            // The body is checked before the team, so a request with neither reports
            // GARRONOR_EMPTY_BODY.
            if (chatstatus == null)
            {
                MessageProp msgProp = SqlChatActions.GetErrorMessage("GARRONOR_EMPTY_BODY", (int)eLanguage.ENG);
                requestResponse = paResponse.SetResponse(msgProp.MessageCode.ToString(), msgProp.HttpStatusCode, msgProp.Message, null);
            }
            else if (teaminfo != null)
            {
                APIResponse chatResult = new APIResponse();
                // The route's chat id overwrites any chatid sent in the body, so the URL decides
                // which chat is updated.
                chatstatus.chatid = chatid;
                APIChatInfo apiChatInfo = new APIChatInfo();
                chatResult = apiChatInfo.UpdateStatus(chatstatus, (TeamInfo)teaminfo);
                // The response object is cast back to ChatStatusResponse, and as elsewhere the
                // envelope status is fixed at OK.
                requestResponse = paResponse.SetResponse(chatResult.statusCode, (int)HttpStatusCode.OK, chatResult.description, (ChatStatusResponse)chatResult.response);
            }
            else
            {
                MessageProp msgProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_TEAMINFO", (int)eLanguage.ENG);
                requestResponse = paResponse.SetResponse(msgProp.MessageCode.ToString(), msgProp.HttpStatusCode, msgProp.Message, null);
            }
            return requestResponse;
        }
        #endregion

        #region Chat API Version 2

        #region Create chat API version 2
        [HttpPost]
        [Route("v2.0/chats")]
        [TokenAuthorize]
        [ResponseType(typeof(ActionResponse<ChatDetailed>))]
        [SwaggerResponse(Util.SuccessCode, Description = "GARRONOR_CHAT_CREATED")]
        [SwaggerResponse(18, Description = "GARRONOR_BADREQUEST")]
        [SwaggerResponse(10, Description = "GARRONOR_CHATID_LENGTH_BADREQUEST")]
        [SwaggerResponse(17, Description = "GARRONOR_EMPTY_BODY")]
        [SwaggerResponse(19, Description = "GARRONOR_CHNL_PARAM_MISMATCH")]
        [SwaggerResponse(8, Description = "GARRONOR_CHATID_EXISTS")]
        [SwaggerResponse(2, Description = "GARRONOR_CUSTID_NOTFOUND")]
        [SwaggerResponse(20, Description = "GARRONOR_FBPAGE_NOTFOUND")]
        [SwaggerResponse(11, Description = "GARRONOR_CHAT_USED")]
        [SwaggerResponse(16, Description = "GARRONOR_CHAT_CREATED_REQUESTFAILED")]
        [SwaggerResponse(21, Description = "GARRONOR_INVALID_CHANNEL")]
        [SwaggerResponse(1, Description = "GARRONOR_ASSET_NOT_EXIST")]
        [SwaggerResponse(24, Description = "GARRONOR_TWTRINFO_NOTFOUND")]
        [SwaggerResponse(25, Description = "GARRONOR_WEBCHATINFO_NOTFOUND")]
        [SwaggerResponse(26, Description = "GARRONOR_SHORTCODE_NOTAVAILABLE")]
        [SwaggerResponse(27, Description = "GARRONOR_CUSTID_USEDFOROTHER_DESTINATIONID")]
        [SwaggerResponse(28, Description = "GARRONOR_DEST_USEDFOROTHER_CUSTID")]
        [SwaggerResponse(3, Description = "GARRONOR_INVALID_CUSTID")]
        [SwaggerResponse(22, Description = "GARRONOR_SMS_ATTACHMENTS")]
        [SwaggerResponse(23, Description = "GARRONOR_SUBJECT_PARAM_NEEDED")]
        [SwaggerResponse(12, Description = "GARRONOR_ASSIGNEE_NOT_EXISTS")]
        [SwaggerResponse(13, Description = "GARRONOR_ASSIGNEE_NOT_ACCEPTCHATS")]
        [SwaggerResponse(5, Description = "GARRONOR_INVALID_EMAIL")]
        [SwaggerResponse(6, Description = "GARRONOR_MSG_LEN_EXCEED")]
        [SwaggerResponse(9, Description = "GARRONOR_INVALID_TAGS")]
        [SwaggerResponse(7, Description = "GARRONOR_MSG_INVALID_DATE")]
        [SwaggerResponse(4, Description = "GARRONOR_INVALID_MOBNO")]
        [SwaggerResponse(14, Description = "GARRONOR_ASSIGNEE_ROLENOT_EXISTS")]
        [SwaggerResponse(15, Description = "GARRONOR_ACTIVECHAT_EXISTS")]
        public IHttpActionResult CreateChat_V2([FromBody]Chat chat)
        {
            // The null-body check comes before ModelState, so an empty body gets
            // GARRONOR_EMPTY_BODY rather than a generic bad-request result.
            if (chat == null)
            {
                return Request.ErrorResult("GARRONOR_EMPTY_BODY");
            }
            if (!ModelState.IsValid)
            {
                return Request.BadRequestResult(ModelState);
            }
            // Unlike the older actions, the team is read through an extension method and is not
            // null-checked here before teaminfo.teamid is used.
            TeamInfo teaminfo = Request.GetTeamInfo();
            try
            {
                // activeChatId is filled through the out parameter and is read only in the
                // GARRONOR_ACTIVECHAT_EXISTS branch.
                string activeChatId = string.Empty;
                APIChatInfo apiChatInfo = new APIChatInfo();
                string chatResponse = apiChatInfo.CreateChat_v2(chat, teaminfo, out activeChatId);
                if (chatResponse == "GARRONOR_CHAT_CREATED")
                {
                    // On success, the chat is reloaded from the repository by team id and the
                    // ChatId sent in the request. The response therefore shows the stored record
                    // rather than the request body.
                    return Request.Response(chatResponse, _chatRepository.GetChatDetails(teaminfo.teamid, chat.ChatId));
                }
                else if (chatResponse == "GARRONOR_ACTIVECHAT_EXISTS")
                {
                    // An existing active chat is returned through Request.Response, not
                    // ErrorResult, with a payload such as {"chatid": "<id of the active chat>"}.
                    // The caller can then continue that chat.
                    Dictionary<string, string> activeChatResponse = new Dictionary<string, string>();
                    activeChatResponse.Add("chatid", activeChatId);
                    return Request.Response("GARRONOR_ACTIVECHAT_EXISTS", activeChatResponse);
                }
                else
                {
                    // Any other result string is used directly as the error key, for example
                    // GARRONOR_CHATID_EXISTS.
                    return Request.ErrorResult(chatResponse);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from CreateChat_v2 and from the reload by GetChatDetails both end up
                // here.
                return Request.ErrorResult("GARRONOR_CHAT_CREATED_REQUESTFAILED", ex);
            }
        }
        #endregion

        #region GetChats
        [HttpGet]
        [Route("v2.0/chats")]
        [TokenAuthorize]
        [ResponseType(typeof(ActionResponse<ChatList>))]
        [SwaggerResponse(1, Description = "GARRONOR_BADREQUEST")]
        [SwaggerResponse(0, Description = "GARRONOR_CHATS_GET_REQUESTFAILED")]
        [SwaggerResponse(Util.SuccessCode, Description = "GARRONOR_CHATS_RETRIEVED")]
        public IHttpActionResult GetChats_V2([FromUri(Name = "", SuppressPrefixCheck = true)]PagingReq pagingReq)
        {
            // pagingReq is bound from the query string with no prefix and may be null when no
            // paging values are sent. Model errors from that binding are returned first.
            if (!ModelState.IsValid)
            {
                return Request.BadRequestResult(ModelState);
            }
            TeamInfo teaminfo = Request.GetTeamInfo();
            try
            {
                // The page defaults to 1 when pagingReq or its Page is null, and the page size is
                // always Util.PageSize. For example, a request with no query string gets the first
                // page.
                var chats = _chatRepository.GetChats(teaminfo.teamid, Util.PageSize, pagingReq?.Page ?? 1);
                // The pagination links are computed from the repository's TotalCount and replace
                // any Links the repository set.
                chats.Links = Request.GetPaginationData(chats.TotalCount);
                return Request.Response("GARRONOR_CHATS_RETRIEVED", chats);
            }
            catch (Exception ex)
            {
                return Request.ErrorResult("GARRONOR_CHATS_GET_REQUESTFAILED", ex);
            }
        }
        #endregion

        #region GetChatDetailed
        [HttpGet]
        [Route("v2.0/chats/{chatId}")]
        [TokenAuthorize]
        [ResponseType(typeof(ActionResponse<ChatDetailed>))]
        [SwaggerResponse(0, Description = "GARRONOR_CHAT_NOTEXISTS")]
        [SwaggerResponse(1, Description = "GARRONOR_CHAT_GET_REQUESTFAILED")]
        [SwaggerResponse(Util.SuccessCode, Description = "GARRONOR_CHAT_RETRIEVED")]
        public IHttpActionResult GetChat_V2(string chatId)
        {
            TeamInfo teaminfo = Request.GetTeamInfo();
            try
            {
                var chat = _chatRepository.GetChatDetails(teaminfo.teamid, chatId);
                // A null result from the repository means the chat does not exist for this team,
                // and is reported as GARRONOR_CHAT_NOTEXISTS rather than as a failure.
                return chat == null ? Request.ErrorResult("GARRONOR_CHAT_NOTEXISTS") : Request.Response("GARRONOR_CHAT_RETRIEVED", chat);
            }
            catch (Exception ex)
            {
                return Request.ErrorResult("GARRONOR_CHAT_GET_REQUESTFAILED", ex);
            }
        }
        #endregion

        #region GetChatSearch
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(7, Description = "GARRONOR_BADREQUEST")]
        [TokenAuthorize]
        [System.Web.Http.Description.ResponseType(typeof(ActionResponse<ChatList>))]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(Util.SuccessCode, Description = "GARRONOR_CHATS_RETRIEVED")]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(0, Description = "GARRONOR_CHATS_GET_REQUESTFAILED")]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(6, Description = "GARRONOR_EMPTY_BODY")]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(1, Description = "GARRONOR_USERPARAM_NOTVALID")]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(2, Description = "GARRONOR_OPERATOR_NOTVALID")]
        [System.Web.Http.Route("v2.0/chats/search")]
        [System.Web.Http.HttpPost]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(3, Description = "GARRONOR_CONDITION_NOTVALID")]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(4, Description = "GARRONOR_PARAM_VALUE_NOTVALID")]
        [Swashbuckle.Swagger.Annotations.SwaggerResponse(5, Description = "GARRONOR_SEARCHQUERY_FORMAT_NOTVALID")]
        public System.Web.Http.IHttpActionResult GetChats_Search_V2([System.Web.Http.FromBody]
dynamic query, [System.Web.Http.FromUri(Name = "", SuppressPrefixCheck = true)]
ELLERIXChat.Model.PagingReq pagingReq)
        {
            // The body is bound as dynamic so that Util.TryGetSearchQuery can read any query
            // shape. A missing body is rejected before model validation.
            if (query == null)
            {
                return Request.ErrorResult("GARRONOR_EMPTY_BODY");
            }
            if (!ModelState.IsValid)
            {
                return Request.BadRequestResult(ModelState);
            }
            TeamInfo teaminfo = Request.GetTeamInfo();
            // whereClause, parameters, whereConditionCount and errorParam are filled in by
            // TryGetSearchQuery. On success, the clause and parameters are handed to the
            // repository together.
            StringBuilder whereClause = new StringBuilder();
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            int whereConditionCount = 0;
            ELLERIXChat.Model.ChatFiltrationCriteria searchQuery;
            List<string> errorParam = new List<string>();
            try
            {
                // When parsing fails, the text in whereClause is used as the error key.
                // errorParam, with the criteria's string form appended, supplies the message
                // arguments. An exception thrown here, for example from a null searchQuery, is
                // caught below as GARRONOR_CHATS_GET_REQUESTFAILED.
                if (!Util.TryGetSearchQuery(query, out searchQuery, whereClause, ref whereConditionCount, ref errorParam, parameters))
                {
                    errorParam.Add(searchQuery.ToString());
                    return Request.ErrorResult(whereClause.ToString(), errorParam.ToArray());
                }
                // The values go in the parameters dictionary, separate from the clause text.
                // Paging follows the same rule as GetChats_V2: Util.PageSize rows, page 1 by
                // default.
                var chats = _chatRepository.GetChats(teaminfo.teamid, Util.PageSize, pagingReq?.Page ?? 1, parameters, whereClause.ToString());
                chats.Links = Request.GetPaginationData(chats.TotalCount);
                return Request.Response("GARRONOR_CHATS_RETRIEVED", chats);
            }
            catch (Exception ex)
            {
                return Request.ErrorResult("GARRONOR_CHATS_GET_REQUESTFAILED", ex);
            }
        }
        #endregion

        #region UpdateChat
        [HttpPatch]
        [Route("v2.0/chats/{chatid}")]
        [TokenAuthorize]
        [ResponseType(typeof(ActionResponse<ChatDetailed>))]
        [SwaggerResponse(Util.SuccessCode, Description = "GARRONOR_CHAT_UPDATED")]
        [SwaggerResponse(15, Description = "GARRONOR_BADREQUEST")]
        [SwaggerResponse(1, Description = "GARRONOR_EMPTY_DATAFIELDS")]
        [SwaggerResponse(13, Description = "GARRONOR_EMPTY_BODY")]
        [SwaggerResponse(2, Description = "GARRONOR_ACD_INVALID_STATUS")]
        [SwaggerResponse(4, Description = "GARRONOR_ASSIGNE_REQUIRED")]
        [SwaggerResponse(5, Description = "GARRONOR_CHAT_NOTEXISTS")]
        [SwaggerResponse(6, Description = "GARRONOR_ASSIGNEE_NOT_EXISTS")]
        [SwaggerResponse(7, Description = "GARRONOR_ASSIGNEE_NOT_ACCEPTCHATS")]
        [SwaggerResponse(8, Description = "GARRONOR_ASSIGNEE_ROLENOT_EXISTS")]
        [SwaggerResponse(9, Description = "GARRONOR_ALREADY_CHAT_ASSIGNED")]
        [SwaggerResponse(3, Description = "GARRONOR_INVALID_TAGS")]
        [SwaggerResponse(10, Description = "GARRONOR_ALIAS_CHATID_EXISTS")]
        [SwaggerResponse(11, Description = "GARRONOR_CHAT_TRANSFER_STATE")]
        [SwaggerResponse(14, Description = "GARRONOR_CHAT_UPDATED_REQUESTFAILED")]
        [SwaggerResponse(16, Description = "GARRONOR_STATUS_REQUIRED")]
        public IHttpActionResult UpdateChat_V2(string chatId, [FromBody]UpdateChatDetails chat)
        {
            // The same checks run in the same order as in CreateChat_V2: empty body, then model
            // state, then the team lookup.
            if (chat == null)
            {
                return Request.ErrorResult("GARRONOR_EMPTY_BODY");
            }
            if (!ModelState.IsValid)
            {
                return Request.BadRequestResult(ModelState);
            }
            TeamInfo teaminfo = Request.GetTeamInfo();
            try
            {
                APIChatInfo apiChatInfo = new APIChatInfo();
                // UpdateChat_v2 returns a result code string. Only GARRONOR_CHAT_UPDATED counts as
                // success.
                string UpdateStatus = apiChatInfo.UpdateChat_v2(chatId, chat, teaminfo);
                if (UpdateStatus == "GARRONOR_CHAT_UPDATED")
                {
                    // After a successful update, the chat is read back by the route's chat id, so
                    // the caller sees every stored field and not only the ones sent in the PATCH
                    // body.
                    return Request.Response(UpdateStatus, _chatRepository.GetChatDetails(teaminfo.teamid, chatId));
                }
                else
                {
                    // Every other code, such as GARRONOR_CHAT_NOTEXISTS or
                    // GARRONOR_ALREADY_CHAT_ASSIGNED, is passed on as the error key.
                    return Request.ErrorResult(UpdateStatus);
                }
            }
            catch (Exception ex)
            {
                return Request.ErrorResult("GARRONOR_CHAT_UPDATED_REQUESTFAILED", ex);
            }
        }
        #endregion

        #region AppendMessage
        [HttpPost]
        [Route("v2.0/chats/{chatid}/messages")]
        [TokenAuthorize]
        [SwaggerResponse(Util.SuccessCode, Description = "GARRONOR_APPEND_MSG_SUCCESS")]
        [SwaggerResponse(1, Description = "GARRONOR_CHAT_NOTEXISTS")]
        [SwaggerResponse(3, Description = "GARRONOR_EMPTY_BODY")]
        [SwaggerResponse(4, Description = "GARRONOR_CHAT_UPDATED_REQUESTFAILED")]
        [SwaggerResponse(5, Description = "GARRONOR_BADREQUEST")]
        public IHttpActionResult AppendMessages_V2(string chatid, [FromBody]List<ChatMessage> message)
        {
            // An empty list is treated like a missing body, so an append always carries at least
            // one message.
            if (message == null || message.Count == 0)
            {
                return Request.ErrorResult("GARRONOR_EMPTY_BODY");
            }
            if (!ModelState.IsValid)
            {
                return Request.BadRequestResult(ModelState);
            }
            TeamInfo teaminfo = Request.GetTeamInfo();
            try
            {
                APIChatInfo apiChatInfo = new APIChatInfo();
                // The result is a code string that may also carry detail after a '|' separator.
                string AppendStatus = apiChatInfo.AppendMessages_V2(chatid, message, teaminfo);
                if (AppendStatus == "GARRONOR_APPEND_MSG_SUCCESS")
                {
                    // The type argument is given as object because null alone gives the compiler
                    // nothing to infer the payload type from. Success returns no data.
                    return Request.Response<object>(AppendStatus, null);
                }
                else
                {
                    // A result such as "CODE|detail" splits into the key "CODE" and the argument
                    // "detail". Any segments after the second are dropped. A result with no '|'
                    // falls through to the whole string being used as the key.
                    string[] arrSplitStatus = AppendStatus.Split('|');
                    if (arrSplitStatus.Length > 1)
                    {
                        return Request.ErrorResult(arrSplitStatus[0], arrSplitStatus[1]);
                    }
                    return Request.ErrorResult(AppendStatus);
                }
            }
            catch (Exception ex)
            {
                // Failures while appending are reported under the same failure code the update
                // action uses.
                return Request.ErrorResult("GARRONOR_CHAT_UPDATED_REQUESTFAILED", ex);
            }
        }
        #endregion
        #endregion
    }
}
