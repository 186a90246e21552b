/*
 * Serves the authorize endpoint. It resolves the caller's address, lets
 * Authentication.CheckAuthorize judge the request, and on success returns the token from
 * GetAuthToken, built from that address and the current principal's key and domain. On refusal or
 * error it returns an APIResponse marked failed, with an English message looked up by code.
 */
using ELLERIXChat.SqlWrapper;
using ELLERIXChat.Classes;
using System;
using System.Web.Http;
using System.Threading;
using WebPMS.Config;
using GarroNor;
using System.Web.Http.Description;
using System.Web.Http.Cors;
using System.Web;
using GarroNor.Utils;
using ELLERIXChat.Model;

namespace GarroNor
{
  [EnableCors(origins: "*", headers: "*", methods: "*")]
  [ApiExplorerSettings(IgnoreApi = true)]
  public partial class AuthenticationController : ApiController
  {
    [ApiAuthenticationFilter]
    [Route("authorize")]
    [HttpGet]
    public object Authorize()
    {
      var response = new APIResponse();
      MessageProp messageProp=new MessageProp();

      try
      {
        string requestingApiKey = string.Empty;

        string hostName = string.Empty;

        try
        {
          // A failure here is only logged, so the UserHostAddress fallback below still supplies an
          // address when GetClientAddress throws or returns empty.
          hostName = ((HttpContextWrapper)Request.Properties["MS_HttpContext"]).Request.GetClientAddress();
        }
        catch (Exception Ex)
        {
          TextLog.Error("", "garronor", "Authorize::hostName:empty" + Ex.Message + "::StackTrace::" + Ex.StackTrace);
        }
        if (string.IsNullOrEmpty(hostName))
          hostName = (((HttpContextWrapper)Request.Properties["MS_HttpContext"]).Request.UserHostAddress);

        // CheckAuthorize may fill response and messageProp by reference. The generic invalid-key
        // failure is set only when it refuses and leaves messageProp null; otherwise the response
        // stays as it was left.
        if (Authentication.CheckAuthorize(ref response, ref messageProp, hostName))
        {
          requestingApiKey = HttpContext.Current.Request.Headers["auth_code"].ToString();

          var identity = Thread.CurrentPrincipal.Identity as BasicAuthenticationIdentity;
          return GetAuthToken(identity.key,hostName,identity.domain);
        }
        else
        {
          if (messageProp == null)
          {
            messageProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_KEY", (int)eLanguage.ENG);
            APICommon.SetFail(ref response, messageProp.MessageCode, messageProp.HttpStatusCode, messageProp.Message);
          }
        }

        return response;
      }
      catch (Exception Ex)
      {
        // Any exception, including one from the identity or token steps, yields an internal-error
        // response instead of propagating.
        TextLog.Error("", "garronor", "Message::" + Ex.Message + "::StackTrace::" + Ex.StackTrace);
        messageProp = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", (int)eLanguage.ENG);
        APICommon.SetFail(ref response, messageProp.MessageCode, messageProp.HttpStatusCode, messageProp.Message);
        return response;
      }
    }

  }
}
