/*
 * Action that accepts every common HTTP verb and always returns a failure APIResponse. The code,
 * status and text of that response come from the stored English message with key
 * GARRONOR_INVALID_PAGE.
 */
using System.Net.Http;
using System.Web;
using System.Web.Http;
using ELLERIXChat.Classes;
using WebPMS.Config;
using ELLERIXChat.SqlWrapper;
using System.Web.Http.Cors;
using ELLERIXChat.Model;

namespace GarroNor
{
	[EnableCorsAttribute("*", "*", "*")]
	public class ErrorController : ApiController
	{
		[AcceptVerbs(
		   "GET", "HEAD", "POST", "PUT", "DELETE", "OPTIONS", "PATCH"
	   )]
		[System.Web.Http.Description.ApiExplorerSettings(IgnoreApi = true)]
		public APIResponse NotFoundActions()
		{
			APIResponse errorDetail = new APIResponse();
			MessageProp message = new MessageProp();

			// The message is looked up on every call.
			message = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_PAGE", (int)eLanguage.ENG);

			APICommon.SetFail(ref errorDetail, message.MessageCode, message.HttpStatusCode, message.Message);

			return errorDetail;
		}
	}
}
