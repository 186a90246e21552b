/*
 * Starts the Web API application and holds its shared plumbing. Application_Start registers
 * Swagger, then the Web API routes through GlobalConfiguration.Configure, then dependency
 * registration on that same global configuration. Every incoming request first passes through
 * UnderscoreHeaders.Restore. The validation filter answers an invalid model state with the
 * response from BadRequestResult before the action runs. The exception handler logs unhandled
 * errors and replies with the GARRONOR_INTERNAL_ERROR key. The rest are connection-name constants,
 * a fixed https scheme and logging hooks.
 */
using System;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Filters;
using System.Web.Http.Results;
using GarroNor.Utils;
using WebPMS.Config;

namespace GarroNor
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            SwaggerConfig.Register();
            GlobalConfiguration.Configure(WebApiConfig.Register);
            DependencyRegistrationConfig.Register(GlobalConfiguration.Configuration);
        }

        protected void Application_BeginRequest()
        {
            UnderscoreHeaders.Restore(Request);
        }
    }

    public static class Constants
    {
        public const string DSN_CHAT = "DSN_CHAT";
        public const string DSN_WMS = "DSN_WMS";
        public const string DSN_CHAT_TRANS = "DSN_CHAT_TRANS";
    }

    public static class Resources
    {
        public static string DefaultUrlScheme
        {
            get { return "https"; }
        }
    }

    public class ValidateModelAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            if (!actionContext.ModelState.IsValid)
            {
                // Setting Response inside OnActionExecuting means the action never runs. The cast
                // throws InvalidCastException if BadRequestResult returns any other result type.
                actionContext.Response = ((ResponseMessageResult)actionContext.Request.BadRequestResult(actionContext.ModelState)).Response;
            }
        }
    }

    public class ELLERIXChatExceptionHandler : ExceptionHandler
    {
        public override void Handle(ExceptionHandlerContext context)
        {
            TextLog.Error("", "garronor", "Message::" + context.Exception.Message + "::StackTrace::" + context.Exception.StackTrace);
            context.Result = new ResponseMessageResult(context.Request.CreateResponseMessage("GARRONOR_INTERNAL_ERROR"));
        }
    }

    public partial class MessageLoggingHandler
    {
        private void LogApiRequests()
        {
            TextLog.Info("", "garronor", "api request");
        }

        private void LogApiResponse()
        {
            TextLog.Info("", "garronor", "api response");
        }
    }
}

[AttributeUsage(AttributeTargets.Property)]
public class SwaggerIgnoreAttribute : Attribute
{
}
