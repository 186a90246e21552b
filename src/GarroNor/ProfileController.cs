/*
 * Endpoints for the web chat widget. Most read their inputs from the query string and create a new
 * APIProfileInfo per request. Several of them wrap the result in a JavaScript function call sent
 * as text/plain, in JSONP style. Livechat settings and survey updates go through the injected
 * IAPIInternalRepository and return standard action results instead. Failures are written to
 * TextLog. The create and Validate endpoints also turn failures into stored English messages
 * looked up by key and passed to APICommon.SetFail; the other endpoints return an empty body or
 * empty string.
 */
using System;
using System.Web;
using System.Net.Http;
using ELLERIXChat.SqlWrapper;
using ELLERIXChat.Classes;
using WebPMS.Classes;
using WebPMS.Config;
using System.Text;
using Newtonsoft.Json;
using System.Web.Http.Cors;
using ELLERIXChat.Data;
using System.Net;
using ELLERIXChat.Model;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ELLERIXChat.Contract;
using System.Web.Http;
using System.Web.Http.Description;
using Swashbuckle.Swagger.Annotations;
using GarroNor.Utils;

namespace GarroNor
{
	[EnableCorsAttribute("*", "*", "*")]
	[ApiExplorerSettings(IgnoreApi = true)]
	public class ProfileController : ApiController
	{
		/// <summary>
		/// Supplied through the constructor and used only by GetLivechatSettings and
		/// UpdateSurveyData.
		/// </summary>
		private readonly IAPIInternalRepository _apiInternalRepository;

		public ProfileController(IAPIInternalRepository apiInternalRepository)
		{
			_apiInternalRepository = apiInternalRepository;
		}

		[ValidateModel]
		[Route("profile/create")]
		[HttpGet]
		[ApiExplorerSettings(IgnoreApi = true)]
		public HttpResponseMessage create()
		{
			// This same response object is returned in every outcome; only its content differs,
			// set once at the end.
			HttpResponseMessage response = new HttpResponseMessage();
			APIResponse apiResponse = new APIResponse();
			MessageProp message = new MessageProp();
			try
			{
                
                ChatProfile profileRequest = new ChatProfile();

                // The whole profile arrives as JSON in the "data" query parameter. A missing,
                // empty or null-deserializing value each ends in GARRONOR_INVALID_FORMAT. For
                // example, data=null deserializes to null and takes the inner else branch.
                if (HttpContext.Current.Request.QueryString.Count > 0 && HttpContext.Current.Request.QueryString["data"] != null)
                {
                    var jsonString = HttpContext.Current.Request.QueryString.Get("data");

                    if (!string.IsNullOrEmpty(jsonString))
                    {
                        // Malformed JSON throws here and is reported through the catch as
                        // GARRONOR_INTERNAL_ERROR rather than as a format error.
                        profileRequest = JsonConvert.DeserializeObject<ChatProfile>(jsonString);

						if (profileRequest != null)
						{
                            APIProfileInfo apiProfileInfo = new APIProfileInfo();
                            // The hostname passed on comes from the deserialized profile itself,
                            // not from the request headers.
                            apiResponse = apiProfileInfo.CreateProfile(profileRequest, profileRequest.hostname);
                        }
                        else
                        {
                            message = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_FORMAT", (int)eLanguage.ENG);
                            APICommon.SetFail(ref apiResponse, message.MessageCode, message.HttpStatusCode, message.Message);
                        }
                    }
                    else
                    {
                        message = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_FORMAT", (int)eLanguage.ENG);
                        APICommon.SetFail(ref apiResponse, message.MessageCode, message.HttpStatusCode, message.Message);
                    }
                }
                else
                {
                    message = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_FORMAT", (int)eLanguage.ENG);
                    APICommon.SetFail(ref apiResponse, message.MessageCode, message.HttpStatusCode, message.Message);
                }
            }
			catch (Exception ex)
			{
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
				message = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", (int)eLanguage.ENG);
				APICommon.SetFail(ref apiResponse, message.MessageCode, message.HttpStatusCode, message.Message);
			}
			// Success and failure alike are wrapped in jsonPcallback(...), so the caller must read
			// the status from the APIResponse body.
			response.Content = new StringContent("jsonPcallback(" + apiResponse.JsonSerialize() + ")", Encoding.UTF8, "text/plain");
			return response;
		}

		[Route("profile/RefreshCache")]
		[ApiExplorerSettings(IgnoreApi = true)]
		public APIResponse RefreshCache()
		{
			APIProfileInfo apiProfileInfo = new APIProfileInfo();
			return apiProfileInfo.RefreshCache();
		}

		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		[Route("profile/Validate")]
		public HttpResponseMessage Validate()
		{
			HttpResponseMessage response = new HttpResponseMessage();
			ValidateDomain domainRequest = new ValidateDomain();
			APIResponse apiResponse = new APIResponse();
			MessageProp message = new MessageProp();

			// QueryString.Get returns null for an absent key, so the IsNullOrEmpty test below
			// treats missing and empty parameters alike.
			domainRequest.teamappid = HttpContext.Current.Request.QueryString.Get("teamappid");
			domainRequest.hostname = HttpContext.Current.Request.QueryString.Get("hostname");

			try
			{
				if (!string.IsNullOrEmpty(domainRequest.teamappid) && !string.IsNullOrEmpty(domainRequest.hostname))
				{
					APIProfileInfo apiProfileInfo = new APIProfileInfo();
					if (apiProfileInfo.IsValidDomain(domainRequest.teamappid, domainRequest.hostname))
					{
						// The success text is fetched through the same GetErrorMessage lookup,
						// keyed GARRONOR_VALID_DOMAIN, and the whole message object is handed to
						// SetSuccess.
						message = SqlChatActions.GetErrorMessage("GARRONOR_VALID_DOMAIN", (int)eLanguage.ENG);
						APICommon.SetSuccess(ref apiResponse, message, null);
					}
					else
					{
						message = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_DOMAIN", (int)eLanguage.ENG);
						APICommon.SetFail(ref apiResponse, message.MessageCode, message.HttpStatusCode, message.Message);
					}
				}
				else
				{
					message = SqlChatActions.GetErrorMessage("GARRONOR_INVALID_FORMAT", (int)eLanguage.ENG);
					APICommon.SetFail(ref apiResponse, message.MessageCode, message.HttpStatusCode, message.Message);
				}
			}
			catch (Exception ex)
			{
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
				message = SqlChatActions.GetErrorMessage("GARRONOR_INTERNAL_ERROR", (int)eLanguage.ENG);
				APICommon.SetFail(ref apiResponse, message.MessageCode, message.HttpStatusCode, message.Message);
			}
			finally
			{
				message = null;
				// Setting the content in finally guarantees a validateDomain(...) body after both
				// the normal path and the catch.
				response.Content = new StringContent("validateDomain(" + apiResponse.JsonSerialize() + ")", Encoding.UTF8, "text/plain");
			}
			return response;
		}

		[Route("profile/GetWebchatStyles")]
		[HttpGet]
		[ApiExplorerSettings(IgnoreApi = true)]
		public HttpResponseMessage GetWebchatStyles()
		{
			HttpResponseMessage response = new HttpResponseMessage();
			try
			{
                // Without teamappid no content is set, and the caller gets a default 200 OK with
                // an empty body.
                if (HttpContext.Current.Request.QueryString.Count>0 && HttpContext.Current.Request.QueryString["teamappid"] != null)
                {
                   
                    var teamappid = HttpContext.Current.Request.QueryString.Get("teamappid");
                    APIProfileInfo apiProfileInfo = new APIProfileInfo();
                    string styles = apiProfileInfo.GetWidgetStyles(teamappid);
                    // The styles string is inserted as is, without serialization, so the callback
                    // argument is whatever GetWidgetStyles returns.
                    response.Content = new StringContent("widgetStyle("+ styles + ")", Encoding.UTF8, "text/plain");
                }
            }
			catch (Exception ex)
			{
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
			}
			return response;
		}

		[ApiExplorerSettings(IgnoreApi = true)]
		[Route("profile/GetTypingIndicator")]
		[HttpGet]
		public HttpResponseMessage GetTypingIndicator()
		{
			HttpResponseMessage response = new HttpResponseMessage();
			try
			{
				if (HttpContext.Current.Request.QueryString.Count > 0 && HttpContext.Current.Request.QueryString["teamappid"] != null)
				{

					var teamappid = HttpContext.Current.Request.QueryString.Get("teamappid");
					// Only teamappid is checked; these other parameters may be null and are passed
					// on unchanged.
					var hostname = HttpContext.Current.Request.QueryString.Get("hostname");
					var browserfingerprint = HttpContext.Current.Request.QueryString.Get("browserfingerprint");
					var appid = HttpContext.Current.Request.QueryString.Get("appid");
					var threadid = HttpContext.Current.Request.QueryString.Get("threadid");
					var isTyping = HttpContext.Current.Request.QueryString.Get("istyping");

					APIProfileInfo apiProfileInfo = new APIProfileInfo();
					string typingIndicator = apiProfileInfo.GetTypingIndicator(teamappid, hostname, browserfingerprint, appid, threadid, isTyping);
					// Unlike the styles endpoint, the result goes through JsonSerialize before it
					// is wrapped.
					response.Content = new StringContent("jsonPcallback(" + typingIndicator.JsonSerialize() + ")", System.Text.Encoding.UTF8, "text/plain");
				}
			}
			catch (Exception ex)
			{
				TextLog.Error("", "ProfileController", "Message:: GetTypingIndicator::" + ex.Message + "::StackTrace::" + ex.StackTrace);
			}
			return response;
		}

		[Route("profile/ChatTranscript")]
		[HttpGet]
		[ApiExplorerSettings(IgnoreApi = true)]
		public HttpResponseMessage ChatTranscript()
		{
			HttpResponseMessage response = new HttpResponseMessage();
			try
			{
				if (HttpContext.Current.Request.QueryString.Count > 0 && HttpContext.Current.Request.QueryString["teamappid"] != null)
				{

					var teamappid = HttpContext.Current.Request.QueryString.Get("teamappid");
					// As with typing, every value but teamappid may be null.
					var email = HttpContext.Current.Request.QueryString.Get("email");
					var transcriptemail = HttpContext.Current.Request.QueryString.Get("transcriptemail");
					var threadid = HttpContext.Current.Request.QueryString.Get("threadid");
					var aliasfilter = HttpContext.Current.Request.QueryString.Get("aliasfilter");

					APIProfileInfo apiProfileInfo = new APIProfileInfo();
					string chatTranspt = apiProfileInfo.ChatTranscript(teamappid, email, transcriptemail, threadid, aliasfilter);
					response.Content = new StringContent("chattranscript('" + chatTranspt + "')", Encoding.UTF8, "text/plain");
				}
			}
			catch (Exception ex)
			{
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
			}
			return response;
		}

        /// <summary>
        /// Returns the raw string with no callback wrapper. The string is empty when teamappid is
        /// missing or an exception is caught.
        /// </summary>
        [Route("profile/GetPreviousChatHistory")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public string GetWCPreviousHistory()
        {
            string responseString = string.Empty;
            try
            {
                if (HttpContext.Current.Request.QueryString.Count > 0 && HttpContext.Current.Request.QueryString["teamappid"] != null)
                {
                    var teamappid = HttpContext.Current.Request.QueryString.Get("teamappid");
                    var email = HttpContext.Current.Request.QueryString.Get("email");
                    var appid = HttpContext.Current.Request.QueryString.Get("appid");
                    var threadid = HttpContext.Current.Request.QueryString.Get("threadid");
                    var browserfingerprint = HttpContext.Current.Request.QueryString.Get("browserfingerprint");

                    APIProfileInfo apiProfileInfo = new APIProfileInfo();
                    // The argument order is teamappid, appid, email, browserfingerprint, threadid.
                    // This differs from the order the values are read above.
                    responseString = apiProfileInfo.GetWCPreviousHistory(teamappid, appid, email, browserfingerprint, threadid);
                }
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
            return responseString;
        }

		[Route("livechats/{serviceKey}/settings")]
		[HttpGet]
		public IHttpActionResult GetLivechatSettings(string serviceKey, [Required] string host)
		{
			// A missing or empty host gives 400 before any address lookup or repository call.
			if (string.IsNullOrEmpty(host))
			{
				return BadRequest();
			}
			string ipAddress = string.Empty;
			try
			{
                // The client address comes from the GetClientAddress extension. A failure is only
                // logged, and the fallback below then uses UserHostAddress.
                ipAddress = ((HttpContextWrapper)Request.Properties["MS_HttpContext"]).Request.GetClientAddress();
            }
			catch (Exception ex)
			{
				TextLog.Error("", "garronor", "Authorize::hostName:empty" + ex.Message + "::StackTrace::" + ex.StackTrace);
			}
			if (string.IsNullOrEmpty(ipAddress))
			{
                ipAddress = ((HttpContextWrapper)Request.Properties["MS_HttpContext"]).Request.UserHostAddress;
            }
			// responseCode is filled by the repository. Any value above 100 becomes 404; 0 or 100,
			// for example, return 200 with the settings.
			int responseCode = 0;
			LivechatSettings livechatSettings = _apiInternalRepository.GetLivechatSettings(serviceKey, host, ipAddress, out responseCode);

			if (responseCode > 100)
			{
				return NotFound();
			}

			return Ok(livechatSettings);

		}


		[ApiExplorerSettings(IgnoreApi = true)]
		[HttpGet]
		[Route("profile/GetChatThreads")]
		public string GetWCChatThreeads()
		{
			string responseString = string.Empty;
			try
			{
				if (HttpContext.Current.Request.QueryString.Count > 0 && HttpContext.Current.Request.QueryString["teamappid"] != null)
				{
					var teamappid = HttpContext.Current.Request.QueryString.Get("teamappid");
					var email = HttpContext.Current.Request.QueryString.Get("email");
					var appid = HttpContext.Current.Request.QueryString.Get("appid");
					var threadid = HttpContext.Current.Request.QueryString.Get("threadid");
					var browserfingerprint = HttpContext.Current.Request.QueryString.Get("browserfingerprint");
                    
					APIProfileInfo apiProfileInfo = new APIProfileInfo();
					responseString = apiProfileInfo.GetWCChatThreads(teamappid, appid, email, browserfingerprint, threadid);
                    // Each successful call writes the full thread response to the Info log.
                    TextLog.Info("", "DUMMY", responseString);
				}
			}
			catch (Exception ex)
			{
				TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
			}
			return responseString;
		}


		/// <summary>
		/// Route segments bind by name, so their order here need not match the parameter list. The
		/// repository receives them in the order browserThubprint, threadId, socialId.
		/// </summary>
		[Route("profile/survey/{socialId}/{browserThubprint}/{threadId}")]
		[HttpPost]
		public IHttpActionResult UpdateSurveyData([Required] string browserThubprint, [Required] string threadId, [Required] string socialId, List<SurveyFieldData> fieldsData)
		{
			try
			{
				return Ok(_apiInternalRepository.UpdateSurveyData(browserThubprint, threadId, socialId, fieldsData));
			}
			catch (Exception ex)
			{
				TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
				// Any exception from the repository is logged and answered with a bare 500 that
				// has no body.
				return InternalServerError();
			}
		}



	}
}
