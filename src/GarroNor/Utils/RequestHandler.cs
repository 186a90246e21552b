/*
 * Message handler that logs an information entry with an empty message through ErrorSignal for
 * each request, then forwards the request unchanged down the pipeline.
 */
using Elmah;
using ELLERIXChat.Classes;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GarroNor.Utils
{
    public class RequestHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            ErrorSignal.FromCurrentContext().Log(ELLERIXChat.Model.LogType.Information, "");
            return base.SendAsync(request, cancellationToken);
        }
    }
}
