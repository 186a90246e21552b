/*
 * Logs each Web API exchange: it reads the request body, lets the rest of the pipeline produce the
 * response, then writes the URI, request body and response body as one info line under the
 * garronor category.
 */
using ELLERIXChat.Classes;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using WebPMS.Config;

namespace GarroNor
{
    public class LogRequestAndResponseHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                  CancellationToken cancellationToken)
        {
            var requestBody = await request.Content.ReadAsStringAsync();
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);
            // Responses without content are returned without any log entry.
            if (response.Content != null)
            {
                string responseResult = await response.Content.ReadAsStringAsync();
                TextLog.Info("", "garronor", "request:" + request.RequestUri + "||requestbody |" + requestBody + "||responseBody|" + responseResult);
            }
            return response;
        }
    }
}
