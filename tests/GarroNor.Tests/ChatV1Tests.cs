using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarroNor.Tests
{
    public class ChatV1Tests : TestBase
    {
        private static readonly string Now = DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        private readonly Dictionary<string, string> auth;

        public ChatV1Tests()
        {
            Db.Fixture("chat_v1");
            auth = new Dictionary<string, string> { { "access_token", Api.Token("cv1-key-400") } };
        }

        private JToken Send(string method, string path, object body = null, string authKey = null)
        {
            var headers = authKey == null ? auth : new Dictionary<string, string> { { "access_token", Api.Token(authKey) } };
            return Api.Send(method, path, body, path.StartsWith("/internal/") ? null : headers).Json;
        }

        private static object Sms(string msisdn, string text = "hello", string date = null, string chatid = null, string assignee = null, string customerId = null)
        {
            return new
            {
                channel = "sms", chatid, assignee, customerId, integrationId = "cv1-int-400",
                channelparams = new Dictionary<string, string> { { "msisdn", msisdn } },
                message = new[] { new { date = date ?? Now, type = "inbound", text } }
            };
        }

        private static void AssertKey(string key, JToken json)
        {
            Assert.Equal(key == "99999" ? "99999" : Db.Code(key).ToString(), (string)json["statusCode"]);
        }

        private static string Scalar(string sql)
        {
            return Convert.ToString(Db.Scalar(sql));
        }

        [Fact]
        public void CreateChat_QueuesSmsChatWithMessageAndTags()
        {
            var json = Send("POST", "/conversation", new
            {
                channel = "sms", channelparams = new { msisdn = "919000400002" }, customtags = new { order = "42" },
                message = new[] { new { date = Now, type = "inbound", text = "hi there" } }
            });
            AssertKey("99999", json);
            string convid = (string)json["response"]["chatid"];
            Assert.StartsWith("CV", convid);
            Assert.Equal("3", Scalar($"SELECT status FROM chat WHERE teamid = 400 AND convid = '{convid}'"));
            Assert.Equal("hi there", Scalar($"SELECT h.msg FROM chat_history h JOIN chat c ON c.chatid = h.chatid WHERE c.convid = '{convid}' AND c.teamid = 400"));
            Assert.Equal("42", Scalar($"SELECT d.parmvalue FROM chat_customdata d JOIN chat c ON c.chatid = d.chatid WHERE c.convid = '{convid}' AND c.teamid = 400"));
        }

        [Theory]
        [InlineData("fb", "fbPageId=cv1-fbpage;psid=cv1-psid-2;name=Bo", 2)]
        [InlineData("twitter", "sender_handle=cv1-twitter;twitterid=cv1-tw-1", 4)]
        [InlineData("email", "senderEmailId=cv1-support@garronor.test;fromEmailId=cust@garronor.test;subject=Help", 5)]
        [InlineData("generic", "serviceKey=cv1-svckey;userId=cv1-gen-1", 9)]
        [InlineData("livechat", "appid=cv1-app;userId=cv1-app/cv1-visitor;thread_id=t1", 3)]
        public void CreateChatInternal_EachChannel(string channel, string channelParams, int channelId)
        {
            var json = Send("POST", "/internal/CreateChatInternal", new
            {
                integrationId = "cv1-int-400", channel, chatid = "CV-IN-" + channel,
                channelparams = channelParams.Split(';').ToDictionary(p => p.Split('=')[0], p => p.Split('=')[1]),
                message = new[] { new { date = Now, type = "inbound", text = "hi " + channel } }
            });
            AssertKey("99999", json);
            Assert.Equal(channelId.ToString(), Scalar($"SELECT channelid FROM chat WHERE teamid = 400 AND convid = 'CV-IN-{channel}'"));
        }

        [Theory]
        [InlineData("/conversation/CV400")]
        [InlineData("/internal/ConversationInternal/CV400")]
        public void Append_QueuesMessageForProcessor(string path)
        {
            AssertKey("99999", Send("POST", path, new { integrationid = "cv1-int-400", message = new[] { new { date = Now, text = "appended" } } }));
            Assert.Equal("40000", Scalar("SELECT destination_addr FROM mo_queue WHERE source_addr = '919000400001' AND text_msg = 'appended' ORDER BY id DESC LIMIT 1"));
        }

        [Fact]
        public void EncodedMarkup_IsStoredWithoutBrackets()
        {
            var json = Send("POST", "/conversation", Sms("919000400007", "x&lt;b&gt;y"));
            AssertKey("99999", json);
            Assert.Equal("x b y", Scalar($"SELECT h.msg FROM chat_history h JOIN chat c ON c.chatid = h.chatid WHERE c.convid = '{json["response"]["chatid"]}' AND c.teamid = 400"));
            AssertKey("99999", Send("POST", "/conversation/CV400", new { message = new[] { new { date = Now, text = "p&lt;i&gt;q" } } }));
            Assert.Equal("1", Scalar("SELECT COUNT(*) FROM mo_queue WHERE source_addr = '919000400001' AND text_msg = 'p i q'"));
        }

        [Fact]
        public void CreateChat_AttachmentWithoutText_IsSavedAsAttachmentMessage()
        {
            var json = Send("POST", "/conversation", new
            {
                channel = "sms", channelparams = new { msisdn = "919000400008" },
                message = new[] { new { date = Now, type = "inbound", text = (string)null, attachment = new[] { new { Type = "image", Url = "http://x.test/a.png" } } } }
            });
            AssertKey("99999", json);
            Assert.Equal("ATTACHMENT|image:http://x.test/a.png", Scalar($"SELECT h.msg FROM chat_history h JOIN chat c ON c.chatid = h.chatid WHERE c.convid = '{json["response"]["chatid"]}' AND c.teamid = 400"));
        }

        [Fact]
        public void GetConversations_ListsOpenChats()
        {
            var json = Send("GET", "/conversation");
            AssertKey("99999", json);
            var chats = json["response"].ToDictionary(c => (string)c["chatid"], c => (string)c["status"]);
            Assert.Equal("Active", chats["CV400"]);
            Assert.Equal("Queue", chats["CV401"]);
        }

        [Theory]
        [InlineData("/conversation/CV400")]
        [InlineData("/sms/conversation/919000400001")]
        public void GetConversation_ReturnsMessagesAndAttachments(string path)
        {
            var json = Send("GET", path);
            AssertKey("99999", json);
            Assert.Equal("CV400", (string)json["response"]["chatid"]);
            Assert.Equal("sms", (string)json["response"]["channel"]);
            var messages = json["response"]["message"];
            Assert.Equal(new[] { "MO", "MT" }, messages.Select(m => (string)m["type"]));
            Assert.Equal("http://127.0.0.1:8080/attachments/a.pdf", (string)messages[1]["attachment"][0]);
        }

        [Theory]
        [InlineData("archived", "2", "GARRONOR_CHAT_SAME_STATUS")]
        [InlineData("closed", "4", "GARRONOR_CHAT_ALREADY_CLOSED")]
        public void UpdateStatus_ChangesStatus_NotTwice(string status, string value, string again)
        {
            AssertKey("99999", Send("POST", "/status/CV400", new { status }));
            Assert.Equal(value, Scalar("SELECT status FROM chat WHERE teamid = 400 AND convid = 'CV400'"));
            AssertKey(again, Send("POST", "/status/CV400", new { status }));
        }

        [Theory]
        [InlineData("POST", "/conversation")]
        [InlineData("GET", "/telegram/conversation/919000400001")]
        public void UnknownChannel_IsRejected(string method, string path)
        {
            var body = method == "POST" ? new { channel = "telegram", channelparams = new { }, message = new[] { new { date = Now, type = "inbound", text = "x" } } } : null;
            AssertKey("GARRONOR_INVALID_CHANNEL", Send(method, path, body));
        }

        [Fact]
        public void CustomerIdBreakingGroupSetting_IsRejected()
        {
            AssertKey("GARRONOR_INVALID_TEAM_CHANNEL", Send("POST", "/conversation", Sms("919000401001", customerId: "abc"), "cv1-key-401"));
        }

        [Fact]
        public void UsedCaseId_IsRejected()
        {
            AssertKey("GARRONOR_CHAT_USED", Send("POST", "/conversation", Sms("919000400004", chatid: "CV401")));
        }

        [Theory]
        [InlineData("cv1-nobody", "GARRONOR_ASSIGNEE_NOT_EXISTS")]
        [InlineData("cv1-busy", "GARRONOR_ASSIGNEE_NOT_ACCEPTCHATS")]
        public void BadAssignee_IsRejected(string assignee, string key)
        {
            AssertKey(key, Send("POST", "/conversation", Sms("919000400005", assignee: assignee)));
        }

        [Fact]
        public void OpenChatForCustomer_ReturnsItsId()
        {
            var json = Send("POST", "/conversation", Sms("919000400001"));
            AssertKey("GARRONOR_ACTIVECHAT_EXISTS", json);
            Assert.EndsWith("|CV400", (string)json["description"]);
        }

        [Theory]
        [InlineData("/conversation", "GARRONOR_MSG_LEN_EXCEED", false)]
        [InlineData("/conversation/CV400", "GARRONOR_MSG_LEN_EXCEED", false)]
        [InlineData("/conversation", "GARRONOR_MSG_INVALID_DATE", true)]
        [InlineData("/conversation/CV400", "GARRONOR_CHAT_VALID21", true)]
        public void BadMessage_IsRejected(string path, string key, bool badDate)
        {
            string text = badDate ? "hi" : new string('a', 161);
            string date = badDate ? "not-a-date" : Now;
            object body = path == "/conversation" ? Sms("919000400006", text, date) : new { message = new[] { new { date, text } } };
            AssertKey(key, Send("POST", path, body));
        }

        [Theory]
        [InlineData("/conversation/CV-NONE")]
        [InlineData("/status/CV-NONE")]
        public void UnknownChatId_IsRejected(string path)
        {
            AssertKey("GARRONOR_CHAT_NOTEXISTS", Send("POST", path, new { status = "closed", message = new[] { new { date = Now, text = "x" } } }));
        }
    }
}
