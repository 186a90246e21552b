/*
 * Builds the API's HTTP responses from the message catalogue and provides request helpers for team
 * info, pagination links and the client address. Every response helper goes through the private
 * CreateResponseMessage, which looks up the key in English through SqlChatActions.GetErrorMessage,
 * takes the HTTP status and code from that entry and wraps the data in ActionResponse. The
 * overloads that take an exception first write it to the garronor text log.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;
using System.Web.Http.Results;
using Elmah;
using ELLERIXChat.Classes;
using ELLERIXChat.Model;
using ELLERIXChat.SqlWrapper;
using WebPMS.Config;

namespace GarroNor.Utils
{
    public static class HttpRequestMessageExtensions
    {
        public static HttpResponseMessage CreateResponseMessage(this HttpRequestMessage request, string key)
        {
            // Without data or placeholders the body's Response is null.
            return CreateResponseMessage<object>(request, key, null, null);
        }

        public static IHttpActionResult ErrorResult(this HttpRequestMessage request, string key, params string[] replaceParams)
        {
            return new ResponseMessageResult(CreateResponseMessage<object>(request, key, null, replaceParams));
        }

        public static IHttpActionResult ErrorResult(this HttpRequestMessage request, string key, Exception ex)
        {
            TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            return request.ErrorResult(key);
        }

        public static IHttpActionResult Response<T>(this HttpRequestMessage request, string key, T data)
        {
            return new ResponseMessageResult(CreateResponseMessage(request, key, data, null));
        }

        public static IHttpActionResult BadRequestResult(this HttpRequestMessage request, ModelStateDictionary modelState)
        {
            // The body's data maps each field with errors to its messages, using the exception
            // message when a model-binding error has no text; the key is fixed to
            // GARRONOR_BADREQUEST.
            return new ResponseMessageResult(CreateResponseMessage(request, "GARRONOR_BADREQUEST",
                modelState.Where(x => x.Value.Errors.Any()).ToDictionary(x => x.Key, x => x.Value.Errors.Select(e => string.IsNullOrEmpty(e.ErrorMessage) && e.Exception != null ? e.Exception.Message : e.ErrorMessage)), null));
        }

        public static TeamInfo GetTeamInfo(this HttpRequestMessage request)
        {
            object teamInfo;
            // Null when no teaminfo property was stored on the request or it holds another type.
            return request.Properties.TryGetValue("teaminfo", out teamInfo) ? teamInfo as TeamInfo : null;
        }

        public static PaginationLinks GetPaginationData(this HttpRequestMessage request, int totalCount)
        {
            // The first page query value wins; a missing, non-numeric or below-1 value gives page
            // 1.
            int page = request.GetQueryNameValuePairs().Where(x => x.Key.Equals("page", StringComparison.OrdinalIgnoreCase)).Select(x => x.Value.GetInt()).FirstOrDefault();
            page = page < 1 ? 1 : page;
            // Ceiling division with at least one page: totalCount 45 and a page size of 20 give
            // (45 + 19) / 20 = 3, and 0 gives 1.
            int lastPage = Math.Max(1, (totalCount + Util.PageSize - 1) / Util.PageSize);
            // Only scheme, authority and path are kept, so other query parameters are dropped from
            // the links.
            string url = string.Format("{0}://{1}{2}?page=", Util.UrlScheme, request.RequestUri.Authority, request.RequestUri.AbsolutePath);
            // Previous is capped at the last page, so page 7 of 3 links back to 3 and has no Next;
            // page 1 has no Previous.
            return new PaginationLinks
            {
                First = url + 1,
                Previous = page > 1 ? url + Math.Min(page - 1, lastPage) : null,
                Next = page < lastPage ? url + (page + 1) : null,
                Last = url + lastPage
            };
        }

        private static HttpResponseMessage CreateResponseMessage<T>(HttpRequestMessage request, string key, T data, string[] replaceParams)
        {
            // An unknown key comes back as status 500 with code -1 and the key itself as text.
            MessageProp message = SqlChatActions.GetErrorMessage(key, (int)eLanguage.ENG);
            string description = message.Message;
            if (replaceParams != null && replaceParams.Length > 0)
            {
                try
                {
                    // Placeholders are filled by position, e.g. "Field {0} is missing" with name
                    // gives "Field name is missing"; a format error keeps the text unfilled.
                    description = string.Format(description, replaceParams);
                }
                catch (FormatException)
                {
                }
            }
            return request.CreateResponse((HttpStatusCode)message.HttpStatusCode, new ActionResponse<T> { StatusCode = message.MessageCode, Description = description, Response = data });
        }
    }

    public static class HttpRequestBaseExtensions
    {
        // x-forwarded-for is taken only from a proxy on this machine, and only the entry that proxy added (the last)
        public static string GetClientAddress(this HttpRequestBase request)
        {
            IPAddress peer;
            string forwardedFor = request.Headers["x-forwarded-for"];
            if (!string.IsNullOrEmpty(forwardedFor) && IPAddress.TryParse(request.UserHostAddress, out peer) && IPAddress.IsLoopback(peer))
            {
                // With header a, b from a loopback peer the result is b.
                return forwardedFor.Split(',').Last().Trim();
            }
            // Otherwise the peer address is returned as is, ignoring any forwarded header.
            return request.UserHostAddress;
        }
    }

    public static class HttpActionContextExtensions
    {
        public static void WriteErrorResponse(this HttpActionContext actionContext, string key)
        {
            // Replaces whatever response the context held with the catalogue's status and body for
            // key.
            actionContext.Response = actionContext.Request.CreateResponseMessage(key);
        }

        public static void WriteErrorResponse(this HttpActionContext actionContext, string key, Exception ex)
        {
            TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            actionContext.WriteErrorResponse(key);
        }
    }

    public static class ErrorSignalExtensions
    {
        public static void Log(this ErrorSignal signal, LogType logType, string message)
        {
            // The line carries the log type, the raw URL of the current request (empty outside a
            // request) and the message, always at info level.
            TextLog.Info("", "garronor", logType + "::" + (HttpContext.Current != null ? HttpContext.Current.Request.RawUrl : string.Empty) + "::" + message);
        }
    }
}
