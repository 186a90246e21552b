/*
 * Forwards exceptions from the Web API exception-logging pipeline to ELMAH, wrapping each one in
 * an HttpUnhandledException. Log first resolves the System.Web HttpContext for the request,
 * falling back to HttpContext.Current. It skips logging entirely when no context is found, because
 * the ELMAH error signal is obtained from that context.
 */
using Elmah;
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http.ExceptionHandling;

namespace GarroNor
{
    public class ElmahExceptionLogger : ExceptionLogger
    {

        public override void Log(ExceptionLoggerContext context)
        {
            HttpContext httpContext = GetHttpContext(context.Request);

            if (httpContext == null)
            {
                return;
            }

            Exception exceptionToLog = new HttpUnhandledException(context.Exception.Message, context.Exception);

            ErrorSignal signal = ErrorSignal.FromContext(httpContext);

            signal.Raise(exceptionToLog, httpContext);
        }

        private static HttpContext GetHttpContext(HttpRequestMessage request)
        {
            if (request == null)
            {
                return null;
            }

            object value;

            if (request.Properties.TryGetValue("MS_HttpContext", out value))
            {
                HttpContextBase contextBase = value as HttpContextBase;

                if (contextBase != null)
                {
                    // The request property holds an HttpContextBase wrapper, and the concrete
                    // HttpContext that ELMAH needs is reached through the application instance.
                    return contextBase.ApplicationInstance.Context;
                }
            }

            return HttpContext.Current;
        }
    }
}
