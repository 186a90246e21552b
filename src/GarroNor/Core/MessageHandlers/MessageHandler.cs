/*
 * An HTTP message handler that logs each call through two hooks that subclasses must supply. It
 * reads the whole request body and passes it to IncommingMessageAsync, then lets the inner handler
 * send the request. After that it passes a response payload to OutgoingMessageAsync. Both hooks
 * get the same correlation id, so a subclass can pair a request with its response.
 */
using System;
using System.Web;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;

namespace GarroNor
{
    public abstract class MessageHandler : DelegatingHandler
    {
        protected async override Task<HttpResponseMessage> SendAsync(
           HttpRequestMessage request,
            System.Threading.CancellationToken cancellationToken)
        {
            // The id joins the tick count and the managed thread id with no separator; for
            // example, 123456 ticks on thread 7 give "1234567".
            string correlationId = string.Format("{0}{1}",
            DateTime.Now.Ticks,
             System.Threading.Thread.CurrentThread.ManagedThreadId);

            // The request body is read in full before the request is forwarded.
            var requestMessage = await request.Content.ReadAsByteArrayAsync();

            await IncommingMessageAsync(request,
                correlationId,
                requestMessage);

            // The request is forwarded only after the incoming hook has finished.
            var response = await base.SendAsync(request, cancellationToken);

            byte[] responseMessage;

            if (response.IsSuccessStatusCode)
            {
                // A success with no content is reported as an empty array.
                responseMessage = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
            }
            else
            {
                // For a failed status, the hook gets the reason phrase as UTF-8 bytes, not the
                // response body.
                responseMessage = Encoding.UTF8.GetBytes(response.ReasonPhrase);
            }

            await OutgoingMessageAsync(request,
            correlationId,
            responseMessage);

            // The response goes back to the caller unchanged.
            return response;
        }

        protected abstract Task IncommingMessageAsync(HttpRequestMessage request,
                                                            string correlationId,
                                                            byte[] message);

        protected abstract Task OutgoingMessageAsync(HttpRequestMessage request,
                                                            string correlationId,
                                                            byte[] message);
    }
}
