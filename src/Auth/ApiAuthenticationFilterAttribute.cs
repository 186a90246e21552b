using System;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using ELLERIXChat.Classes;
using ELLERIXChat.SqlWrapper;
using WebPMS.Config;
using ELLERIXChat.Model;

namespace GarroNor
{
    /// <summary>
    /// Web API filter that reads HTTP Basic credentials into the request principal. A rejection is
    /// written to actionContext.Response, which stops the pipeline before the action runs.
    /// </summary>
    public class ApiAuthenticationFilterAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            try
            {
                // A null identity covers every malformed header case, so they all get the same
                // INVALID_FORMAT reply.
                var identity = FetchAuthHeader(actionContext);
                if (identity == null)
                {
                    SetFail(actionContext, "GARRONOR_INVALID_FORMAT");
                    return;
                }

                // The principal is set on both the thread and HttpContext so code reading either
                // one sees the identity. HttpContext.Current is null when not hosted by ASP.NET.
                // No roles are attached.
                var principal = new GenericPrincipal(identity, null);
                Thread.CurrentPrincipal = principal;
                if (HttpContext.Current != null)
                {
                    HttpContext.Current.User = principal;
                }
                base.OnAuthorization(actionContext);
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
                SetFail(actionContext, "GARRONOR_INTERNAL_ERROR");
            }
        }

        /// <summary>
        /// The HTTP status of a rejection is the one stored with the message key; it is not fixed
        /// here.
        /// </summary>
        private static void SetFail(HttpActionContext actionContext, string key)
        {
            MessageProp msgProp = SqlChatActions.GetErrorMessage(key, (int)eLanguage.ENG);
            APIResponse apiResp = new APIResponse();
            APICommon.SetFail(ref apiResp, msgProp.MessageCode, msgProp.HttpStatusCode, msgProp.Message);
            actionContext.Response = actionContext.Request.CreateResponse((HttpStatusCode)msgProp.HttpStatusCode, apiResp);
        }

        private static BasicAuthenticationIdentity FetchAuthHeader(HttpActionContext actionContext)
        {
            var authRequest = actionContext.Request.Headers.Authorization;
            // Returns null for a missing header, a scheme other than Basic (compared
            // case-insensitively), or an empty parameter.
            if (authRequest == null || !string.Equals(authRequest.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(authRequest.Parameter))
            {
                return null;
            }

            string credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authRequest.Parameter));
            }
            catch (FormatException)
            {
                return null;
            }

            // Splits at the first colon, so the password may contain colons: "ann:p:w" gives "ann"
            // and "p:w". An index of 0 means an empty user name and is rejected like a missing
            // colon.
            int separator = credentials.IndexOf(':');
            if (separator <= 0)
            {
                return null;
            }
            return new BasicAuthenticationIdentity(credentials.Substring(0, separator), credentials.Substring(separator + 1));
        }
    }
}
