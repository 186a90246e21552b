/*
 * Turns on Swagger documentation and its UI for the global Web API configuration, and splits
 * operations into three documented versions by the version prefix at the start of each route.
 * Swashbuckle calls the URL-based resolver for each API description and each declared version, so
 * it decides which document lists which action. Routes without a prefix go into the legacy v0.0
 * document. XML documentation files for this assembly and the model assembly supply the
 * descriptions. A second resolver decides the same question from API-versioning attributes on
 * controllers and actions.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Swashbuckle.Application;
using System.Web.Http.Description;
using GarroNor.Utils;
using ELLERIXChat.Classes;
using Newtonsoft.Json;
using Microsoft.Web.Http;
using Microsoft.Web.Http.Versioning;
using System.Text.RegularExpressions;

namespace GarroNor
{
    public class SwaggerConfig
    {
        /// <summary>
        /// Needs to run once at startup; the "{apiVersion}/docs" route serves each document, e.g.
        /// "v1.0/docs".
        /// </summary>
        public static void Register()
        {
            var thisAssembly = typeof(SwaggerConfig).Assembly;

            GlobalConfiguration.Configuration
                .EnableSwagger("{apiVersion}/docs", c =>
                {
                    c.OperationFilter<SwaggerOperationFilter>();
                    c.SchemaFilter<SwaggerIgnoreFilter>();
                    // The version names declared here are the targetApiVersion strings the
                    // resolver receives.
                    c.MultipleApiVersions(ResolveVersionSupportFromAPIUrl, (vc) =>
                                {
                                    vc.Version("v0.0", "IMIchat Legacy API");
                                    vc.Version("v1.0", "GarroNor v1.0");
                                    vc.Version("v2.0", "GarroNor v2.0");
                                });
                    c.IncludeXmlComments(GetXmlCommentsPath());
                    c.IncludeXmlComments(GetModelXmlCommentsPath());

                }).EnableSwaggerUi(c =>
                {
                    // Swaps the UI's index page for an HTML resource embedded in this assembly
                    // under that name.
                    c.CustomAsset("index", thisAssembly, "GarroNor.Swagger.index.html");
                });
        }
        /// <summary>
        /// Matches a leading single-digit "vX.Y/" segment against the target version.
        /// </summary>
        private static bool ResolveVersionSupportFromAPIUrl(ApiDescription apiDescription, string targetApiVersion)
        {
            Regex rx = new Regex(@"^v\d{1}.\d{1}/");//version check in relative path
            String relativePath = apiDescription.RelativePath;
            // Every route without a version prefix is listed in v0.0 and in no other document.
            if (targetApiVersion == "v0.0")
            {
                //add those request URI which not match the regex.
                return !rx.IsMatch(relativePath);
            }
            //relative path check with mentioned version
            if (rx.IsMatch(relativePath))
            {
                //get the matched version from URI by splitting
                var matchedVersion = apiDescription.RelativePath.Split('/').First();
                // Example: "v2.0/chats" checked against "v2.0" becomes "2.0" on both sides and is
                // included; checked against "v1.0" it returns false.
                if (targetApiVersion.StartsWith("v"))
                {
                    matchedVersion = matchedVersion.Substring(1);
                }
                if (targetApiVersion.StartsWith("v"))
                {
                    targetApiVersion = targetApiVersion.Substring(1);
                }
                if (matchedVersion == targetApiVersion)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Version-neutral controllers, and controllers with no ApiVersion attribute, belong to
        /// every version. Otherwise the controller must declare the target version, and the action
        /// must either have no MapToApiVersion attribute or list that version.
        /// </summary>
        static bool ResolveVersionSupportByApiVersionAttributes(ApiDescription apiDescription, string targetApiVersion)
        {
            if (apiDescription.ActionDescriptor.ControllerDescriptor.GetCustomAttributes<ApiVersionNeutralAttribute>(true).Any())
            {
                return true;
            }
            var controllerAPIVersions = apiDescription.ActionDescriptor.ControllerDescriptor.GetCustomAttributes<ApiVersionAttribute>(true);
            if (!controllerAPIVersions.Any())
            {
                return true;
            }
            if (targetApiVersion.StartsWith("v"))
            {
                targetApiVersion = targetApiVersion.Substring(1);
            }
            // The "v" has to be removed first so that Parse gets text such as "1.0".
            var apiVersion = ApiVersion.Parse(targetApiVersion);
            var correspondingControllerAPIVersion = controllerAPIVersions.Where(x => x.Versions.Contains(apiVersion)).FirstOrDefault();
            if (correspondingControllerAPIVersion != null)
            {
                var actionAPIVersions =
                    apiDescription.ActionDescriptor.GetCustomAttributes<MapToApiVersionAttribute>(true);
                if (!actionAPIVersions.Any())
                {
                    return true;
                }
                if (actionAPIVersions.Any(x => x.Versions.Contains(apiVersion)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Expects the compiled documentation file in the bin folder under the application's base
        /// directory.
        /// </summary>
        private static string GetXmlCommentsPath()
        {
            return string.Format(@"{0}\bin\GarroNor.XML", AppDomain.CurrentDomain.BaseDirectory);
        }

        private static string GetModelXmlCommentsPath()
        {
            return string.Format(@"{0}\bin\ELLERIXChat.Model.XML", AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
