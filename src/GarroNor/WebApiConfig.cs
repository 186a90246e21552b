/*
 * Sets up the Web API pipeline: CORS, two message handlers, a replaced exception handler,
 * attribute routes with a catch-all fallback, snake_case JSON output and an Elmah exception
 * logger. It also defines the snake_case contract resolver and a versioning error provider that
 * answers with the GARRONOR_BADREQUEST message.
 */
using GarroNor.Utils;
using System;
using System.Web.Http;
using Microsoft.Web.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using ELLERIXChat.Classes;
using Newtonsoft.Json.Serialization;
using ELLERIXChat.SqlWrapper;
using Microsoft.Web.Http.Versioning;
using System.Web;

namespace GarroNor
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.EnableCors();

            // Handlers run in the order they are added, so RequestHandler sees each request before
            // the logging handler.
            config.MessageHandlers.Add(new RequestHandler());
            config.MessageHandlers.Add(new LogRequestAndResponseHandler());
            config.Services.Replace(typeof(System.Web.Http.ExceptionHandling.IExceptionHandler), new ELLERIXChatExceptionHandler());
            // Web API configuration and services
            // Web API routes
            config.MapHttpAttributeRoutes();
            // This route is mapped after the attribute routes, so only URLs that no attribute
            // route matches fall through to the Error controller's NotFoundActions.
            config.Routes.MapHttpRoute("NotFound", "{*url}", new { controller = "Error", action = "NotFoundActions" });
            (config.Formatters.JsonFormatter).SerializerSettings.ContractResolver = new SnakeCasePropertyNamesContractResolver();

            config.Services.Add(typeof(System.Web.Http.ExceptionHandling.IExceptionLogger), new ElmahExceptionLogger());
        }
    }
    public class SnakeCasePropertyNamesContractResolver : DefaultContractResolver
    {
        public override JsonContract ResolveContract(Type type)
        {
            // Use NamingStrategy to override the default naming convention
            NamingStrategy = new SnakeCaseNamingStrategy();
            // Each contract is built with snake_case names, so a property UserName serialises as
            // user_name.
            return base.CreateContract(type);
        }
    }
    public class APIVersionResponseProvider : IErrorResponseProvider
    {
        public System.Net.Http.HttpResponseMessage CreateResponse(ErrorResponseContext context)
        {
            return context.Request.CreateResponseMessage("GARRONOR_BADREQUEST");
        }
    }
}
