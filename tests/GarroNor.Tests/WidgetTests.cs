/*
 * Exercises the visitor-facing widget endpoints, most of which reply in JSONP under a fixed
 * callback name. The constructor reloads the "widget" fixture and then calls RefreshCache, so the
 * server's cached app data matches the fresh rows before each test. Jsonp removes the callback
 * wrapper and parses the payload, and tests that have side effects read the chat tables directly
 * afterwards. Expected codes come from Db.Code, except the literal statusCode "99999" on
 * successful calls.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarroNor.Tests
{
    public class WidgetTests : TestBase
    {
        /// <summary>
        /// Query string that identifies the fixture visitor, shared by the history and thread
        /// tests.
        /// </summary>
        private const string Visitor = "teamappid=wtapp300&appid=wapp300&browserfingerprint=fp300&email=visitor300@example.com";

        public WidgetTests()
        {
            Db.Fixture("widget");
            Api.Send("POST", "/profile/RefreshCache");
        }

        private static JToken Jsonp(string body, string callback)
        {
            Assert.StartsWith(callback + "(", body);
            // Removes "callback(" and the final ")". For example, with callback "cb" and body
            // "cb(1)", of length 5, Substring(3, 1) returns "1".
            return JToken.Parse(body.Substring(callback.Length + 1, body.Length - callback.Length - 2));
        }

        private static JToken Create(string teamappid, string hostname)
        {
            // The profile fields are sent as one URL-escaped JSON object in the data parameter.
            var data = Uri.EscapeDataString(new JObject { ["teamappid"] = teamappid, ["hostname"] = hostname, ["email"] = "visitor300@example.com", ["name"] = "V" }.ToString());
            return Jsonp(Api.Send("GET", "/profile/create?data=" + data).Body, "jsonPcallback");
        }

        [Fact]
        public void Create_ReturnsAppProfile()
        {
            var json = Create("wtapp300", "www.example.com");
            Assert.Equal("99999", (string)json["statusCode"]);
            Assert.Equal("wapp300", (string)json["response"]["appid"]);
            // "oraganization" is spelled exactly as the response key.
            Assert.Equal("Widget Org", (string)json["response"]["oraganization"]);
        }

        [Theory]
        [InlineData("")]
        [InlineData("?data=null")]
        public void Create_WithoutData_AnswersInvalidFormat(string query)
        {
            var json = Jsonp(Api.Send("GET", "/profile/create" + query).Body, "jsonPcallback");
            Assert.Equal(Db.Code("GARRONOR_INVALID_FORMAT").ToString(), (string)json["statusCode"]);
        }

        [Fact]
        public void Create_AppGoneSinceCacheLoad_IsForbidden()
        {
            // The app is disabled after the constructor refreshed the cache, and the create call
            // must still answer FORBIDDEN.
            Db.Exec("UPDATE webchat_app SET status = 0 WHERE teamappid = 'wtapp300'");
            Assert.Equal(Db.Code("GARRONOR_FORBIDDEN").ToString(), (string)Create("wtapp300", "www.example.com")["statusCode"]);
        }

        [Fact]
        public void RefreshCache_Succeeds()
        {
            var r = Api.Send("POST", "/profile/RefreshCache");
            Assert.Equal(HttpStatusCode.OK, r.Status);
            Assert.Equal("99999", (string)r.Json["statusCode"]);
        }

        [Theory]
        [InlineData("wtapp300", "www.example.com", "GARRONOR_VALID_DOMAIN")]
        [InlineData("wtapp300", "example.org", "GARRONOR_INVALID_DOMAIN")]
        [InlineData("wtapp300", "notexample.com", "GARRONOR_INVALID_DOMAIN")]
        [InlineData("wtapp301", "shop.example.net", "GARRONOR_VALID_DOMAIN")]
        [InlineData("wtapp301", "blog.example.net", "GARRONOR_INVALID_DOMAIN")]
        [InlineData("nosuchapp", "www.example.com", "GARRONOR_INVALID_DOMAIN")]
        [InlineData("", "www.example.com", "GARRONOR_INVALID_FORMAT")]
        public void Validate_ChecksHostAgainstAllowedDomains(string teamappid, string hostname, string key)
        {
            var r = Api.Send("GET", "/profile/Validate?teamappid=" + teamappid + "&hostname=" + hostname);
            Assert.Equal(Db.Code(key).ToString(), (string)Jsonp(r.Body, "validateDomain")["statusCode"]);
        }

        [Theory]
        [InlineData("wtapp301", "Typically replies in 2 minutes")]
        [InlineData("wtapp302", "Typically replies as soon as possible")]
        public void GetWebchatStyles_GivesStylesAndWaitTime(string teamappid, string waittime)
        {
            var styles = Jsonp(Api.Send("GET", "/profile/GetWebchatStyles?teamappid=" + teamappid).Body, "widgetStyle");
            // The title ends with the text after the first five characters of the id; for example,
            // "wtapp301" gives "Help 301".
            Assert.Equal("Help " + teamappid.Substring(5), (string)styles[0]["title"]);
            Assert.Equal(waittime, (string)styles[0]["waittime"]);
        }

        [Fact]
        public void GetWebchatStyles_TextWithApostrophe_StaysReadable()
        {
            // The doubled quote is SQL escaping, so the stored title is We'll help, and it must
            // come back unchanged.
            Db.Exec("UPDATE webchat_app SET title = 'We''ll help' WHERE teamappid = 'wtapp302'");
            var styles = Jsonp(Api.Send("GET", "/profile/GetWebchatStyles?teamappid=wtapp302").Body, "widgetStyle");
            Assert.Equal("We'll help", (string)styles[0]["title"]);
        }

        [Theory]
        [InlineData("fp300", "signalR success")]
        [InlineData("fp399", "signalRfail")]
        public void GetTypingIndicator_FindsTheVisitorsOpenChat(string fingerprint, string expected)
        {
            var r = Api.Send("GET", "/profile/GetTypingIndicator?teamappid=wtapp300&appid=wapp300&hostname=www.example.com&threadid=th300&istyping=1&browserfingerprint=" + fingerprint);
            // The payload is a JSON string: fp300 has an open chat on th300, and fp399 does not.
            Assert.Equal(expected, (string)Jsonp(r.Body, "jsonPcallback"));
        }

        [Fact]
        public void ChatTranscript_StoresTheRecipientOnTheChat()
        {
            var r = Api.Send("GET", "/profile/ChatTranscript?teamappid=wtapp300&email=visitor300@example.com&transcriptemail=me300@example.com&threadid=th300");
            // The whole body is the fixed call chattranscript('1').
            Assert.Equal("chattranscript('1')", r.Body);
            Assert.Equal("me300@example.com", Db.Scalar("SELECT transcript_email FROM chat WHERE chatid = 300").ToString());
            // Exactly one LOG entry is written to the chat's history.
            Assert.Equal("1", Db.Scalar("SELECT COUNT(*) FROM chat_history WHERE chatid = 300 AND chattype = 'LOG'").ToString());
        }

        [Fact]
        public void GetPreviousChatHistory_GivesMessagesInTheTeamTimezone()
        {
            // The JSON body is itself a string that holds a JSON array, so it is parsed a second
            // time.
            var rows = JArray.Parse((string)Api.Send("GET", "/profile/GetPreviousChatHistory?" + Visitor).Json);
            Assert.Equal(3, rows.Count);
            Assert.Equal("where is my order", (string)rows[1]["msg"]);
            Assert.Equal("2026-01-02 15:30:00", (string)rows[1]["DATE_CREATE"]);
        }

        [Fact]
        public void GetChatThreads_ListsTheVisitorsThreads()
        {
            var rows = JArray.Parse((string)Api.Send("GET", "/profile/GetChatThreads?" + Visitor).Json);
            // th301 comes before th300.
            Assert.Equal(new[] { "th301", "th300" }, new[] { (string)rows[0]["threadid"], (string)rows[1]["threadid"] });
        }

        [Theory]
        [InlineData("wtapp300", "www.example.com", HttpStatusCode.OK)]
        [InlineData("wtapp300", "example.org", HttpStatusCode.NotFound)]
        [InlineData("nokey399", "www.example.com", HttpStatusCode.NotFound)]
        [InlineData("wtapp300", "", HttpStatusCode.BadRequest)]
        public void LivechatSettings_ByServiceKeyAndHost(string serviceKey, string host, HttpStatusCode status)
        {
            var r = Api.Send("GET", "/livechats/" + serviceKey + "/settings?host=" + host);
            Assert.Equal(status, r.Status);
            if (status == HttpStatusCode.OK)
            {
                // app_id is only checked when settings are returned; the failing cases only check
                // the status.
                Assert.Equal("wapp300", (string)r.Json["app_id"]);
            }
        }

        [Fact]
        public void Survey_StoresTheFieldsOnTheChat()
        {
            // The survey body is an array of name/value pairs, and the path carries the app id,
            // fingerprint and thread id.
            var r = Api.Send("POST", "/profile/survey/wapp300/fp300/th300", new[] { new { name = "rating", value = "5" } });
            Assert.Equal(HttpStatusCode.OK, r.Status);
            // Each pair is stored as parmkey/parmvalue on chat 300.
            Assert.Equal("5", Db.Scalar("SELECT parmvalue FROM chat_customdata WHERE chatid = 300 AND parmkey = 'rating'").ToString());
        }
    }
}
