using System.Net;
using System.Net.Http;
using System.Web;
using ELLERIXChat.Classes;

namespace GarroNor
{
    /// <summary>
    /// Constructs response fail or success based on response in message code
    /// </summary>
    internal static class APICommon
    {
        /// <summary>
        /// Set failure value for HTTP API request
        /// </summary>
        /// <param name="apiResp"></param>
        /// <param name="messageCode"></param>
        /// <param name="httpStatusCode"></param>
        /// <param name="message"></param>
        public static void SetFail( ref APIResponse apiResp,int messageCode,int httpStatusCode,string message)
        {
            // The message code is stored as text (404 becomes "404") and is separate from the HTTP
            // status.
            apiResp.statusCode = messageCode.ToString();
            apiResp.description = message;
            apiResp.response = null;
            // Needs a live HTTP request; HttpContext.Current is null outside one, so this would
            // throw there.
            HttpContext.Current.Response.StatusCode = httpStatusCode;
        }

        /// <summary>
        /// Set Success value for HTTP API Request
        /// </summary>
        /// <param name="apiResp"></param>
        /// <param name="msgProp"></param>
        /// <param name="respObj"></param>
        public static void SetSuccess(ref APIResponse apiResp, MessageProp msgProp, object respObj)
        {
            apiResp.statusCode = msgProp.MessageCode.ToString();
            apiResp.description = msgProp.Message;
            // When respObj is null, the previous response value is kept, unlike SetFail, which
            // always clears it.
            if (respObj != null)
            {
                apiResp.response = respObj;
            }
            HttpContext.Current.Response.StatusCode = msgProp.HttpStatusCode;
        }
    }

    /// <summary>
    /// Constructs response fail or success based on response in message code
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class APICommon<T>
    {
        public RequestResponse<T> SetResponse( string messageCode, int httpStatusCode, string message, T respGeneric)
        {
            // Sets the status on the live HTTP response as a side effect; the returned object
            // holds only the message code.
            HttpContext.Current.Response.StatusCode = httpStatusCode;
            if (respGeneric != null)          
             return new RequestResponse<T>() { description = message, statusCode = messageCode, response = respGeneric  };
            else
             return new RequestResponse<T>() { description = message, statusCode = messageCode, response = default(T) };
        }
    }
}
