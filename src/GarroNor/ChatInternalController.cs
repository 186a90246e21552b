/*
 * Two local-only POST endpoints. One passes a chat-creation request to APIChatInfo.CreateChat and
 * the other passes a batch of messages to APIChatInfo.SendMessage. Each returns the APIResponse
 * that call produces. A request from another machine gets back the blank APIResponse created at
 * the start of the method.
 */
using System.Web;
using WebPMS.Config;
using ELLERIXChat.SqlWrapper;
using ELLERIXChat.Classes;
using WebPMS.Classes;
using System.Web.Http.Cors;
using Newtonsoft.Json;
using System.Web.Http;
using System.Web.Http.Description;

namespace GarroNor
{
	public class ChatInternalController : ApiController
	{
		[EnableCorsAttribute("*", "*", "*")]
		[Route("internal/CreateChatInternal")]
		[HttpPost]
		[ApiExplorerSettings(IgnoreApi = true)]
		public APIResponse CreateChatInternal([FromBody]CreateChat chat)
		{
			APIResponse apiResponse = new APIResponse();

			// IsLocal gates the call. A remote caller is not rejected with an error status: the
			// call is logged with its address and the unfilled response is returned.
			if (HttpContext.Current.Request.IsLocal)
			{
                APIChatInfo apiChatInfo = new APIChatInfo();
                apiResponse=apiChatInfo.CreateChat(chat, null);
            }

			else
			{
                TextLog.Info("", "garronor", "CreateChatInternal=> request is not from local :" + HttpContext.Current.Request.UserHostAddress.ToString());
            }
            return apiResponse;
        }

		[HttpPost]
		[Route("internal/ConversationInternal/{id}")]
		[ApiExplorerSettings(IgnoreApi = true)]
		public APIResponse ConversationInternal(string id, [FromBody]MOMessageList messages)
		{
			APIResponse apiResponse = new APIResponse();

			// A null or unbindable message body returns the blank response before the locality
			// test runs. A non-local request is not logged here, unlike in CreateChatInternal.
			if (messages != null)
			{
				if (HttpContext.Current.Request.IsLocal)
				{
                    APIChatInfo apiChatInfo = new APIChatInfo();
                    apiResponse = apiChatInfo.SendMessage(id, messages, null);
                }
			}
            return apiResponse;
        }
	}
}
