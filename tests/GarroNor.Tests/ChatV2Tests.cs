using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarroNor.Tests
{
    /// <summary>
    /// Every test starts from the chat_v2 fixture. Team 500 has three chats, V2CHAT500 to
    /// V2CHAT502, and the count assertions rely on that.
    /// </summary>
    public class ChatV2Tests : TestBase
    {
        private readonly Dictionary<string, string> auth;
        /// <summary>
        /// This is set once when the class is first used, so every message in a run carries the
        /// same timestamp. That time is five minutes before that moment.
        /// </summary>
        private static readonly DateTime Sent = DateTime.UtcNow.AddMinutes(-5);

        public ChatV2Tests()
        {
            // xUnit builds a new instance for each test, so the fixture is reloaded before each
            // one. Writes made by one test never reach the next.
            Db.Fixture("chat_v2");
            // Each instance gets a fresh token for the team key. It is sent as an access_token
            // header on every call.
            auth = new Dictionary<string, string> { ["access_token"] = Api.Token("chatv2-key-500") };
        }

        private (HttpStatusCode Status, string Body, JToken Json) Call(string method, string path, object body = null)
        {
            return Api.Send(method, path, body, auth);
        }

        /// <summary>
        /// This checks only the catalogue code in status_code, not the HTTP status. When param is
        /// given, it must appear somewhere in the description.
        /// </summary>
        private static void AssertError((HttpStatusCode Status, string Body, JToken Json) r, string key, string param = null)
        {
            Assert.Equal(Db.Code(key), (int)r.Json["status_code"]);
            if (param != null)
            {
                Assert.Contains(param, (string)r.Json["description"]);
            }
        }

        [Theory]
        [InlineData("sms", "55500", "919000000601", null)]
        [InlineData("facebook", "fbpage500", "psid602", null)]
        [InlineData("livechat", "app500", "visitor603", null)]
        [InlineData("twitter", "garro500", "tw604", null)]
        [InlineData("email", "support500@garronor.test", "mail605@garronor.test", "Hello")]
        [InlineData("api", "svc500", "user606", null)]
        public void CreateChat_OnEachChannel(string channel, string asset, string destination, string subject)
        {
            // The new customer id depends on the destination length. For example, "919000000601"
            // has 12 characters and gives "new12".
            var r = Call("POST", "/v2.0/chats", new
            {
                channel, asset_id = asset, destination_id = destination, subject, assignee = "agent500", tags = new[] { "vip" },
                new_customer = new { id = "new" + destination.Length, name = "Ann" },
                messages = new[] { new { type = "inbound", text = "hello", timestamp = Sent } }
            });
            Assert.Equal(HttpStatusCode.Created, r.Status);
            Assert.Equal(channel, (string)r.Json["response"]["channel"]);
            Assert.Equal("active", (string)r.Json["response"]["status"]);
            Assert.Equal("vip", (string)r.Json["response"]["tags"][0]);
            // The returned chat_id is matched against convid, and exactly one history row is
            // expected for the single message.
            Assert.Equal(1L, Convert.ToInt64(Db.Scalar($"SELECT COUNT(*) FROM chat_history WHERE teamid = 500 AND convid = '{r.Json["response"]["chat_id"]}'")));
        }

        [Fact]
        public void CreateChat_SavesAnnouncementAsLog_AndAttachmentOnlyMessage()
        {
            var r = Call("POST", "/v2.0/chats", new
            {
                channel = "api", asset_id = "svc500", destination_id = "user607", new_customer = new { id = "new607", name = "Ann" },
                messages = new object[]
                {
                    new { type = "announcement", text = "note", timestamp = Sent },
                    new { type = "inbound", timestamp = Sent.AddSeconds(1), attachment = new { type = "image", url = "http://x.test/c.png" } }
                }
            });
            Assert.Equal(HttpStatusCode.Created, r.Status);
            // An announcement is stored as LOG and an inbound message as MO. The historyid order
            // follows the message order, and an inbound message with only an attachment is
            // accepted.
            Assert.Equal("LOG,MO", Convert.ToString(Db.Scalar($"SELECT GROUP_CONCAT(chattype ORDER BY historyid) FROM chat_history WHERE teamid = 500 AND convid = '{r.Json["response"]["chat_id"]}'")));
        }

        [Fact]
        public void CreateChat_WithOpenChat_ReturnsItsId()
        {
            var r = Call("POST", "/v2.0/chats", new { channel = "api", asset_id = "svc500", destination_id = "user502" });
            // The fixture already has an open chat for user502. The error reports it under
            // "chatid", not "chat_id".
            AssertError(r, "GARRONOR_ACTIVECHAT_EXISTS");
            Assert.Equal("V2CHAT502", (string)r.Json["response"]["chatid"]);
        }

        [Fact]
        public void GetChats_ReturnsTheTeamsChats()
        {
            var r = Call("GET", "/v2.0/chats?page=1");
            Assert.Equal(HttpStatusCode.OK, r.Status);
            Assert.Equal(3, (int)r.Json["response"]["total_count"]);
            // The expected order is V2CHAT502, V2CHAT501, V2CHAT500.
            Assert.Equal(new[] { "V2CHAT502", "V2CHAT501", "V2CHAT500" }, r.Json["response"]["chats"].Select(c => (string)c["chat_id"]));
        }

        [Fact]
        public void GetChat_ReturnsDetails()
        {
            var r = Call("GET", "/v2.0/chats/V2CHAT500");
            Assert.Equal(HttpStatusCode.OK, r.Status);
            Assert.Equal("agent500", (string)r.Json["response"]["assignee"]);
            Assert.Equal("vip", (string)r.Json["response"]["tags"][0]);
            Assert.Equal("A-500", (string)r.Json["response"]["other_details"]["order"]);
        }

        [Fact]
        public void Search_WithNestedGroups()
        {
            // The raw string is sent unchanged. It means: channel is not email, and either status
            // is active or created_on is after 2000-01-01.
            var r = Call("POST", "/v2.0/chats/search?page=1", "{\"condition\":\"and\",\"rules\":[{\"param_name\":\"channel\",\"operator\":\"not_equal\",\"param_value\":\"email\"},"
                + "{\"condition\":\"or\",\"rules\":[{\"param_name\":\"status\",\"operator\":\"equal\",\"param_value\":\"active\"},{\"param_name\":\"created_on\",\"operator\":\"greater\",\"param_value\":\"2000-01-01\"}]}]}");
            Assert.Equal(HttpStatusCode.OK, r.Status);
            Assert.Equal(new[] { "V2CHAT502", "V2CHAT500" }, r.Json["response"]["chats"].Select(c => (string)c["chat_id"]));
        }

        [Fact]
        public void UpdateChat_ChangesStatusTagsAndAlias()
        {
            var r = Call("PATCH", "/v2.0/chats/V2CHAT500", new { status = "closed", alias_id = "AL500", tags = new[] { "billing" }, other_details = new { note = "n1" } });
            Assert.Equal(HttpStatusCode.OK, r.Status);
            Assert.Equal("closed", (string)r.Json["response"]["status"]);
            Assert.Equal("AL500", (string)r.Json["response"]["alias_id"]);
            Assert.Equal(new[] { "billing" }, r.Json["response"]["tags"].Select(t => (string)t));
            Assert.Equal("n1", (string)r.Json["response"]["other_details"]["note"]);
        }

        [Fact]
        public void AppendMessages_SavesMessagesAndAttachments()
        {
            var r = Call("POST", "/v2.0/chats/V2CHAT502/messages", new object[]
            {
                new { type = "inbound", text = "more", timestamp = Sent, attachment = new { type = "image", url = "http://x.test/b.png" } },
                new { type = "announcement", text = "note", timestamp = Sent }
            });
            Assert.Equal(HttpStatusCode.OK, r.Status);
            // chat 502 starts with no history (see the rejected-append test), so exactly these two
            // rows appear, in request order.
            Assert.Equal("MO,LOG", Convert.ToString(Db.Scalar("SELECT GROUP_CONCAT(chattype ORDER BY historyid) FROM chat_history WHERE chatid = 502")));
            // Only the inbound message has an attachment, so one file row is expected.
            Assert.Equal(1L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM chat_history_files f JOIN chat_history h ON h.historyid = f.historyid WHERE h.chatid = 502")));
        }

        [Fact]
        public void AppendMessages_MessageWithoutTextOrAttachment_IsRejected()
        {
            // A message with neither text nor attachment is rejected, and nothing from the request
            // is stored.
            AssertError(Call("POST", "/v2.0/chats/V2CHAT502/messages", new object[] { new { type = "inbound", timestamp = Sent } }), "GARRONOR_MSG_LEN_EXCEED");
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM chat_history WHERE chatid = 502")));
        }

        [Theory]
        [InlineData("POST", "/v2.0/chats")]
        [InlineData("POST", "/v2.0/chats/search")]
        [InlineData("PATCH", "/v2.0/chats/V2CHAT500")]
        [InlineData("POST", "/v2.0/chats/V2CHAT500/messages")]
        public void EmptyBody_IsRejected(string method, string path)
        {
            // With no body, Api.Send attaches no content at all.
            var r = Call(method, path);
            Assert.Equal(HttpStatusCode.BadRequest, r.Status);
            AssertError(r, "GARRONOR_EMPTY_BODY");
        }

        [Theory]
        [InlineData("{\"channel\":\"email\",\"asset_id\":\"\",\"destination_id\":\"m@garronor.test\",\"subject\":\"x\"}", "GARRONOR_CHNL_PARAM_MISMATCH")]
        [InlineData("{\"chat_id\":\"AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\",\"channel\":\"api\",\"asset_id\":\"svc500\",\"destination_id\":\"u1\"}", "GARRONOR_CHATID_LENGTH_BADREQUEST")]
        [InlineData("{\"channel\":\"sms\",\"asset_id\":\"55500\",\"destination_id\":\"919000000500\",\"new_customer\":{\"id\":\"other500\"}}", "GARRONOR_DEST_USEDFOROTHER_CUSTID")]
        [InlineData("{\"channel\":\"api\",\"asset_id\":\"svc500\",\"destination_id\":\"u2\",\"tags\":[\"nope\"]}", "GARRONOR_INVALID_TAGS")]
        public void CreateChat_IsRejected(string body, string key)
        {
            AssertError(Call("POST", "/v2.0/chats", body), key);
            // Whatever the rejection, no chat row is added, so team 500 keeps its three fixture
            // chats.
            Assert.Equal(3L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM chat WHERE teamid = 500")));
        }

        [Theory]
        [InlineData("{\"condition\":\"and\",\"rules\":[{\"param_name\":\"colour\",\"operator\":\"equal\",\"param_value\":\"x\"}]}", "GARRONOR_USERPARAM_NOTVALID", "colour")]
        [InlineData("{\"condition\":\"and\",\"rules\":[{\"param_name\":\"channel\",\"operator\":\"greater\",\"param_value\":\"sms\"}]}", "GARRONOR_OPERATOR_NOTVALID", "greater")]
        [InlineData("{\"condition\":\"xor\",\"rules\":[{\"param_name\":\"channel\",\"operator\":\"equal\",\"param_value\":\"sms\"},{\"param_name\":\"status\",\"operator\":\"equal\",\"param_value\":\"active\"}]}", "GARRONOR_CONDITION_NOTVALID", "channel")]
        [InlineData("{\"condition\":\"and\",\"rules\":[{\"param_name\":\"status\",\"param_value\":\"active\"}]}", "GARRONOR_SEARCHQUERY_FORMAT_NOTVALID", "chat_id")]
        public void Search_IsRejected(string body, string key, string param)
        {
            var r = Call("POST", "/v2.0/chats/search", body);
            Assert.Equal(HttpStatusCode.BadRequest, r.Status);
            AssertError(r, key, param);
        }

        [Fact]
        public void GetChats_PageAfterTheEnd_IsEmpty()
        {
            // Page 9 lies past the three chats. The list is empty, but total_count still counts
            // them all and links.next is null.
            var r = Call("GET", "/v2.0/chats?page=9");
            Assert.Equal(HttpStatusCode.OK, r.Status);
            Assert.Empty(r.Json["response"]["chats"]);
            Assert.Equal(3, (int)r.Json["response"]["total_count"]);
            Assert.Equal(JTokenType.Null, r.Json["response"]["links"]["next"].Type);
        }

        [Theory]
        [InlineData("V2CHAT501", "{\"status\":\"closed\"}", "GARRONOR_CHAT_SAME_STATUS")]
        [InlineData("V2CHAT502", "{\"status\":\"active\",\"assignee\":\"ghost\"}", "GARRONOR_ASSIGNEE_NOT_EXISTS")]
        [InlineData("NOCHAT", "{\"status\":\"archived\"}", "GARRONOR_CHAT_NOTEXISTS")]
        public void UpdateChat_IsRejected(string chatId, string body, string key)
        {
            AssertError(Call("PATCH", "/v2.0/chats/" + chatId, body), key);
        }
    }
}
