using ELLERIXChat.Classes;
using ELLERIXChat.SqlWrapper;
using GarroNor.Utils;
using ELLERIXChat.Model;
using System.Net;

namespace GarroNor
{
    public partial class AuthenticationController
    {
        /// <summary>
        /// Issues an access token for an API key. A null token from GenerateToken is answered with
        /// INVALID_KEY. On success the payload carries the token, its expiry and remainingCount,
        /// which GenerateToken reports through its out parameter.
        /// </summary>
        private object GetAuthToken(string key, string hostName, string domain)
        {
            var response = new APIResponse();
            MessageProp messageProp;
            int remainingCount;
            APIToken token = Authentication.GenerateToken(key, hostName, domain, out remainingCount);
            if (token == null)
            {
                messageProp = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_KEY", (int)eLanguage.ENG);
                APICommon.SetFail(ref response, messageProp.MessageCode, messageProp.HttpStatusCode, messageProp.Message);
                return response;
            }

            // The success message is built here with HTTP 200 rather than looked up by key like
            // the failure.
            messageProp = new MessageProp { MessageCode = Util.SuccessCode, HttpStatusCode = (int)HttpStatusCode.OK, Message = "Success" };
            APICommon.SetSuccess(ref response, messageProp, new
            {
                access_token = token.AuthToken,
                date_expire = token.Date_Expire,
                remaining_count = remainingCount
            });
            return response;
        }
    }
}
