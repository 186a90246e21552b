/*
 * Reads the Swagger 2.0 document published for each API version and the UI page that links to it.
 * Each case checks that the version's paths all carry that version's prefix (none for v0.0), that
 * internal routes are left out, and that the error responses are keyed by catalogue code and
 * described with the catalogue text.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarroNor.Tests
{
    public class SwaggerTests : TestBase
    {
        [Theory]
        [InlineData("v0.0", "/conversation", "post", "GARRONOR_INVALID_TOKEN", "CreateChat")]
        [InlineData("v1.0", "/v1.0/agents", "post", "GARRONOR_AGENT_CONFLICT", null)]
        [InlineData("v2.0", "/v2.0/chats", "post", "GARRONOR_CHATID_EXISTS", null)]
        public void Docs_HoldTheVersionsOperations(string version, string path, string method, string messageKey, string ignoringSchema)
        {
            var doc = Api.Send(HttpMethod.Get, "/" + version + "/docs");

            Assert.Equal(HttpStatusCode.OK, doc.Status);
            Assert.Equal("2.0", (string)doc.Json["swagger"]);
            var paths = ((JObject)doc.Json["paths"]).Properties().Select(p => p.Name).ToList();
            Assert.Contains(path, paths);
            // The regex takes the "vN.N" segment from each path; for v0.0 no path may have one, so
            // the captured group must be empty.
            Assert.All(paths, p => Assert.Equal(version == "v0.0" ? "" : version, Regex.Match(p, @"^/(v\d\.\d)/").Groups[1].Value));
            Assert.DoesNotContain("/authorize", paths);
            Assert.DoesNotContain("/refresh", paths);
            // Response entries are keyed by the numeric message code as text.
            var response = doc.Json["paths"][path][method]["responses"][Db.Code(messageKey).ToString()];
            // StartsWith allows the description to add text after the catalogue message.
            Assert.StartsWith(System.Convert.ToString(Db.Scalar("SELECT message FROM error_message WHERE messagekey = '" + messageKey + "' AND langcode = 1")), (string)response["description"]);
            if (ignoringSchema != null)
            {
                // The CreateChat schema must include "channel" but leave out "integrationId".
                var properties = (JObject)doc.Json["definitions"][ignoringSchema]["properties"];
                Assert.True(properties.ContainsKey("channel"));
                Assert.False(properties.ContainsKey("integrationId"));
            }
        }

        [Fact]
        public void UiIndex_IsThePage()
        {
            var page = Api.Send(HttpMethod.Get, "/swagger/ui/index");

            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.Contains("v1.0/docs", page.Body);
        }
    }
}
