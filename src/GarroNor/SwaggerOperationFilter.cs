/*
 * Swashbuckle operation filter that adds sample data and message-code responses to each generated
 * API operation. It attaches a request body example read from a JSON file named after the action.
 * It builds a 200 example wrapped in status_code, description and response. It rewrites response
 * keys that are not HTTP statuses into message codes looked up through
 * SqlChatActions.GetErrorMessage, then adds six shared error responses.
 */
using ELLERIXChat.Classes;
using ELLERIXChat.SqlWrapper;
using Newtonsoft.Json;
using Swashbuckle.Swagger;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Http.Description;
using ELLERIXChat.Model;

namespace GarroNor
{
    public class SwaggerOperationFilter : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            if (operation.parameters != null)
            {
                var bodyParameter = operation.parameters.FirstOrDefault(x => x.@in == "body");
                if (bodyParameter != null)
                {
                    // Sample files sit under APISampleData\Request in the application base
                    // directory, so an action named Login reads APISampleData\Request\Login.json;
                    // if the file is missing, the schema gets no example.
                    string mockRequestFilepath = string.Format(@"{0}APISampleData\Request\{1}.json", AppDomain.CurrentDomain.BaseDirectory, apiDescription.ActionDescriptor.ActionName);
                    if (File.Exists(mockRequestFilepath))
                    {
                        bodyParameter.schema.example = JsonConvert.DeserializeObject(File.ReadAllText(mockRequestFilepath));
                    }
                }
            }

            // SingleOrDefault over a dictionary yields a default KeyValuePair when nothing
            // matches, so a null Key means no 200 response is declared.
            var successResponse = operation.responses.SingleOrDefault(x => x.Key == ((int)HttpStatusCode.OK).ToString());
            if (successResponse.Key != null)
            {
                string mockResponseFilepath = string.Format(@"{0}APISampleData\Response\{1}.json", AppDomain.CurrentDomain.BaseDirectory, apiDescription.ActionDescriptor.ActionName);
                // The success envelope is built only when the operation also declares the
                // Util.SuccessCode key; that entry's description is the message key looked up in
                // English.
                var globalMessage = operation.responses.SingleOrDefault(x => x.Key == Utils.Util.SuccessCode.ToString());
                if (globalMessage.Key != null)
                {
                    var message = SqlChatActions.GetErrorMessage(globalMessage.Value.description, (int)eLanguage.ENG);
                    dynamic example = new ExpandoObject();
                    example.status_code = message.MessageCode;
                    example.description = message.Message;
                    // The {apiUrl} placeholder in the response sample becomes the current
                    // request's scheme, authority and path, with /docs removed from the path.
                    example.response = File.Exists(mockResponseFilepath) ? JsonConvert.DeserializeObject(File.ReadAllText(mockResponseFilepath)
                        .Replace("{apiUrl}", string.Format("{0}://{1}{2}", HttpContext.Current.Request.Url.Scheme, HttpContext.Current.Request.Url.Authority, HttpContext.Current.Request.Url.AbsolutePath.Replace("/docs", string.Empty))))
                        : null;
                    successResponse.Value.examples = example;
                }
            }

            // Loops over a copy because matching entries are removed and re-added under a new key
            // inside the loop; a key counts as a message key when it is not a defined
            // HttpStatusCode value and has a description.
            foreach (var response in operation.responses.ToArray())
            {
                if (!Enum.IsDefined(typeof(HttpStatusCode), response.Key.GetInt()) && !string.IsNullOrEmpty(response.Value.description))
                {
                    var messageDetails = SqlChatActions.GetErrorMessage(response.Value.description, (int)eLanguage.ENG);
                    operation.responses.Remove(response.Key);
                    AppendResponse(operation.responses, messageDetails);
                }
            }
            AppendGlobalResponse(operation.responses, "GARRONOR_INVALID_FORMAT");
            AppendGlobalResponse(operation.responses, "GARRONOR_INVALID_TOKEN");
            AppendGlobalResponse(operation.responses, "GARRONOR_INVALID_PERMISSION");
            AppendGlobalResponse(operation.responses, "GARRONOR_TEAMINFO_NOTFOUND");
            AppendGlobalResponse(operation.responses, "GARRONOR_INTERNAL_ERROR");
            AppendGlobalResponse(operation.responses, "GARRONOR_TOKEN_EXPIRED");
        }


        private void AppendGlobalResponse(IDictionary<string, Response> responses, string messageKey)
        {
            var messageDetails = SqlChatActions.GetErrorMessage(messageKey, (int)eLanguage.ENG);
            AppendResponse(responses, messageDetails);
        }

        private void AppendResponse(IDictionary<string, Response> responses, MessageProp messageDetails)
        {
            var addresponse = new Response()
            {
                description = string.Format("{0}[HttpStatusCode:{1}]", messageDetails.Message, messageDetails.HttpStatusCode)
            };
            // Add throws when the message code is already a key in the responses.
            responses.Add(messageDetails.MessageCode.ToString(), addresponse);
        }
    }
}
