/*
 * Web API action filter that authenticates requests by their access_token header before the action
 * runs and adds rate-limit headers after it. OnActionExecuting finds the client address, then
 * calls Authentication.ValidateToken with the token, the address and a scope taken from the action
 * name, and maps each non-success result to an error key for WriteErrorResponse. On success it
 * stores a TeamInfo in the request properties and the action arguments, and stores the header
 * dictionary under customheaders. OnActionExecuted reads that dictionary back from the same
 * request's properties. Exceptions in either stage become GARRONOR_INTERNAL_ERROR.
 */
using ELLERIXChat.Classes;
using ELLERIXChat.Model;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Net.Http;
using System.Net;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Http.Results;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using WebPMS.Classes;

namespace GarroNor.Utils
{
    public class TokenAuthorizeAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            Dictionary<string, string> rateLimitHeaders = new Dictionary<string, string>()
            ;
            try
            {
                // Logs the request content, serialized by the DataContractJsonSerialize extension,
                // before any check, so rejected requests are logged too.
                Elmah.ErrorSignal.FromCurrentContext().Log(LogType.Information, actionContext.Request.Content.DataContractJsonSerialize() );

                APIResponse apiResp = new APIResponse();
                MessageProp msgProp = new MessageProp();
                DataTable dtAppInfo = new DataTable();

                string ipAddress = string.Empty;
                // Failures of GetClientAddress are swallowed, and an empty result falls back to
                // UserHostAddress; if MS_HttpContext is absent, that fallback throws into the
                // outer catch.
                try
                {
                    ipAddress = ((HttpContextWrapper)actionContext.Request.Properties["MS_HttpContext"]).Request.GetClientAddress();
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(ipAddress))
                {
                    ipAddress = ((HttpContextWrapper)actionContext.Request.Properties["MS_HttpContext"]).Request.UserHostAddress;
                }

                // A missing header and an empty first value both give GARRONOR_INVALID_FORMAT; if
                // the header repeats, only its first value is checked.
                if (!actionContext.Request.Headers.Contains("access_token"))
                {
                    actionContext.WriteErrorResponse("GARRONOR_INVALID_FORMAT");
                    return;
                }

                string strToken = actionContext.Request.Headers.GetValues("access_token").First();
                if (string.IsNullOrEmpty(strToken))
                {
                    actionContext.WriteErrorResponse("GARRONOR_INVALID_FORMAT");
                    return;
                }

                DataTable dtAuthData = new DataTable();
                TeamInfo teamInfo = new TeamInfo();

                // The scope is the action name up to the first underscore, lowercased, so
                // Booking_Create gives booking; for the apiinternal controller, compared
                // case-insensitively, it is empty. For -1 the key comes from msgProp as filled by
                // ValidateToken, and any code not listed reaches the success branch.
                switch (Authentication.ValidateToken(strToken, ipAddress, actionContext.ActionDescriptor.ControllerDescriptor.ControllerName.ToLower() != "apiinternal" ? actionContext.ActionDescriptor.ActionName.Split('_').First().ToLower() : string.Empty, out dtAuthData, ref apiResp, ref msgProp))
                {
                    case -1:
                        actionContext.WriteErrorResponse(msgProp.MessageKey);
                        break;
                    case 1:
                        actionContext.WriteErrorResponse("GARRONOR_INVALID_TOKEN");
                        break;
                    case 2:
                        actionContext.WriteErrorResponse("GARRONOR_TOKEN_EXPIRED");
                        break;
                    case 3:
                        actionContext.WriteErrorResponse("GARRONOR_RATELIMIT_EXCEEDED");
                        break;
                    default:
                        // Convert.ToInt16 throws for values outside -32768..32767, which ends as
                        // GARRONOR_INTERNAL_ERROR.
                        teamInfo.teamid = Convert.ToInt16(dtAuthData.Rows[0]["teamid"]);
                        teamInfo.usergroupid = Convert.ToInt16(dtAuthData.Rows[0]["usergroupid"]);

                        rateLimitHeaders.Add("RateLimit-Limit", "1000");

                        rateLimitHeaders.Add("Rate-Limit-Remaining", dtAuthData.Rows[0]["remainingcount"].ToString());
                        // The reset time is the next local midnight expressed in UTC; at 15:00
                        // local on a UTC+2 server it is 22:00:00.000Z of the same day.
                        rateLimitHeaders.Add("Rate-Limit-Reset", DateTime.Now.AddDays(1).Date.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"));

                        // Properties.Add throws if teaminfo or customheaders is already set on the
                        // request; the action also receives teamInfo through its teaminfo
                        // argument.
                        actionContext.Request.Properties.Add("teaminfo", teamInfo);

                        actionContext.ActionArguments["teaminfo"] = teamInfo;
                        actionContext.Request.Properties.Add("customheaders", rateLimitHeaders);
                        base.OnActionExecuting(actionContext);
                        break;
                }
                return;
            }
            catch (Exception ex)
            {
                actionContext.WriteErrorResponse("GARRONOR_INTERNAL_ERROR", ex);
                return;
            }
            finally
            {
                rateLimitHeaders = null;
            }
        }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            try
            {
                object customHeadersValues;
                // The dictionary is present only when OnActionExecuting reached its success
                // branch, so rejected requests get no rate-limit headers.
                actionExecutedContext.Request.Properties.TryGetValue("customheaders", out customHeadersValues);
                if (customHeadersValues != null)
                {
                    Dictionary<string, string> customHeaders = (Dictionary<string, string>)customHeadersValues;
                    if (customHeadersValues != null)
                    {
                        foreach (var customheader in customHeaders)
                        {
                            actionExecutedContext.Response.Headers.Add(customheader.Key, customheader.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                actionExecutedContext.ActionContext.WriteErrorResponse("GARRONOR_INTERNAL_ERROR", ex);
            }
        }

        private static void SetErrorResponse(HttpActionContext filterContext, APIResponse apiResp, MessageProp msgProp)
        {
            filterContext.Response = new HttpResponseMessage((HttpStatusCode)msgProp.HttpStatusCode);
            HttpContext.Current.Response.Write(JsonConvert.SerializeObject(apiResp));
        }
    }

}
