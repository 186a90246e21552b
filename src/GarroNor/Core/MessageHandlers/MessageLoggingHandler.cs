/*
 * Connects the request and response stages of the MessageHandler base to parameterless logging
 * routines, running each on a thread-pool task and awaiting it. GetHostAddress reads the client
 * address from the System.Web context that web hosting stores in the request properties.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarroNor
{
    public partial class MessageLoggingHandler : MessageHandler
    {
        protected async override Task IncommingMessageAsync(HttpRequestMessage request,
            string correlationId,
            byte[] message)
        {
            await Task.Run(() => LogApiRequests());
        }

        protected async override Task OutgoingMessageAsync(HttpRequestMessage request,
            string correlationId,
          byte[] message)
        {
            await Task.Run(() => LogApiResponse());
        }

        private string GetHostAddress(HttpRequestMessage request)
        {
            string host = String.Empty;

            // Returns an empty string when the request carries no MS_HttpContext property.
            if (request.Properties.ContainsKey("MS_HttpContext"))
            {
                host = ((System.Web.HttpContextWrapper)request.Properties["MS_HttpContext"]).Request.UserHostAddress;
            }
            return host;
        }
    }
}
