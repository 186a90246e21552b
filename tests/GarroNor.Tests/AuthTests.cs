using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Xunit;

namespace GarroNor.Tests
{
    public class AuthTests : TestBase
    {
        public AuthTests()
        {
            Db.Fixture("auth");
        }

        private static (HttpStatusCode Status, string Body, Newtonsoft.Json.Linq.JToken Json) Authorize(string key, string domain, bool authCode = true)
        {
            var headers = new Dictionary<string, string>();
            if (authCode)
            {
                headers["auth_code"] = "code";
            }
            if (key != null)
            {
                headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(key + ":" + domain));
            }
            return Api.Send("GET", "/authorize", null, headers);
        }

        private static (HttpStatusCode Status, string Body, Newtonsoft.Json.Linq.JToken Json) Forget(string token)
        {
            var headers = new Dictionary<string, string>();
            if (token != null)
            {
                headers["access_token"] = token;
            }
            return Api.Send("POST", "/customer/forget", null, headers);
        }

        private static int Code(Newtonsoft.Json.Linq.JToken json)
        {
            return (int)(json["statusCode"] ?? json["status_code"]);
        }

        [Fact]
        public void Authorize_IssuesToken_ThatOpensTokenRoutes()
        {
            var res = Authorize("auth-key-100", "garronor.test");
            Assert.Equal(99999, Code(res.Json));
            string token = (string)res.Json["response"]["access_token"];
            Assert.Equal(1, Convert.ToInt32(Db.Scalar($"SELECT COUNT(*) FROM api_token WHERE accesstoken = '{token}' AND teamauthkey = 'auth-key-100'")));

            var forget = Forget(token);
            Assert.Equal(HttpStatusCode.BadRequest, forget.Status);
            Assert.Equal(Db.Code("GARRONOR_EMPTY_BODY"), Code(forget.Json));
        }

        [Theory]
        [InlineData("no-such-key", "garronor.test", true, "GARRONOR_INVALID_TOKEN")]
        [InlineData("auth-key-100", "garronor.test", false, "GARRONOR_INVALID_FORMAT")]
        [InlineData(null, null, true, "GARRONOR_INVALID_FORMAT")]
        [InlineData("auth-key-101", "garronor.test", true, "GARRONOR_IP_RESTRICTION")]
        public void Authorize_Refuses(string key, string domain, bool authCode, string expected)
        {
            Assert.Equal(Db.Code(expected), Code(Authorize(key, domain, authCode).Json));
        }

        [Theory]
        [InlineData("auth-token-unknown", "GARRONOR_INVALID_TOKEN", HttpStatusCode.Unauthorized)]
        [InlineData("auth-token-expired-100", "GARRONOR_TOKEN_EXPIRED", HttpStatusCode.Unauthorized)]
        [InlineData("auth-token-limited-102", "GARRONOR_RATELIMIT_EXCEEDED", (HttpStatusCode)429)]
        [InlineData(null, "GARRONOR_INVALID_FORMAT", HttpStatusCode.BadRequest)]
        public void TokenRoute_Refuses(string token, string expected, HttpStatusCode status)
        {
            var res = Forget(token);
            Assert.Equal(status, res.Status);
            Assert.Equal(Db.Code(expected), Code(res.Json));
        }
    }
}
