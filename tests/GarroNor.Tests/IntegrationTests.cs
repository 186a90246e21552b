using System;
using System.Collections.Generic;
using System.Net;
using Xunit;

namespace GarroNor.Tests
{
    public class IntegrationTests : TestBase
    {
        private const string Url200 = "https://int200.garronor.test";

        public IntegrationTests()
        {
            Db.Fixture("integration");
        }

        private static string StatusCode(string path, object body)
        {
            var res = Api.Send("POST", path, body);
            Assert.Equal(HttpStatusCode.OK, res.Status);
            return (string)res.Json["statusCode"];
        }

        private static string Scalar(string sql)
        {
            return Convert.ToString(Db.Scalar(sql));
        }

        [Fact]
        public void Validate_ValidInfo()
        {
            Assert.Equal("99999", StatusCode("/integration/validate", new { imichaturl = Url200, teamsecret = "int-key-200" }));
        }

        [Theory]
        [InlineData("https://wrong.garronor.test", "int-key-200", "GARRONOR_INVALID_IMICHATURL")]
        [InlineData(Url200, "no-such-key", "GARRONOR_INVALID_TEAMSECRET_KEY")]
        [InlineData("https://int202.garronor.test", "int-key-202", "GARRONOR_INVALID_PERMISSION")]
        [InlineData("https://int201.garronor.test", "int-key-203", "GARRONOR_DIFFERENT_TEAMSECRETKEY_EXIST")]
        public void Validate_Rejects(string url, string secret, string key)
        {
            Assert.Equal(Db.Code(key).ToString(), StatusCode("/integration/validate", new { imichaturl = url, teamsecret = secret }));
        }

        [Fact]
        public void Save_New_AddsIntegrationAndEightRules()
        {
            Assert.Equal("99999", StatusCode("/integration/save", new { integrationId = "int-200-a", name = "ce", imichaturl = Url200, teamsecret = "int-key-200" }));

            Assert.Equal("200", Scalar("SELECT teamid FROM integration WHERE integrationid = 'int-200-a'"));
            Assert.Equal("8", Scalar("SELECT COUNT(*) FROM event_rule r JOIN event_rule_param p ON p.eventruleid = r.eventruleid AND p.paramname = 'REQUESTBODY' WHERE r.teamid = 200"));
        }

        [Fact]
        public void Save_Existing_UpdatesWithoutNewRules()
        {
            Db.Exec("INSERT INTO integration (integrationid, teamid, name, imichaturl, teamsecret) VALUES ('int-200-b', 200, 'old', '" + Url200 + "', 'int-key-200')");

            Assert.Equal("99999", StatusCode("/integration/save", new { integrationId = "int-200-b", name = "new", imichaturl = Url200, teamsecret = "int-key-200" }));

            Assert.Equal("new", Scalar("SELECT name FROM integration WHERE integrationid = 'int-200-b'"));
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM event_rule WHERE teamid = 200"));
        }

        [Fact]
        public void Save_IntegrationIdOfAnotherTeam_IsRejected()
        {
            Assert.Equal(Db.Code("GARRONOR_INTEGRATIONID_EXISTS").ToString(), StatusCode("/integration/save", new { integrationId = "int-201-a", name = "x", imichaturl = Url200, teamsecret = "int-key-200" }));
            Assert.Equal("201", Scalar("SELECT teamid FROM integration WHERE integrationid = 'int-201-a'"));
        }

        [Fact]
        public void Delete_RemovesIntegration()
        {
            Assert.Equal("99999", StatusCode("/integration/delete", new { integration_id = "int-201-a" }));
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM integration WHERE integrationid = 'int-201-a'"));
        }

        [Fact]
        public void Delete_UnknownId_IsInvalid()
        {
            Assert.Equal(Db.Code("GARRONOR_INVALID_INTEGRATIONID").ToString(), StatusCode("/integration/delete", new { integration_id = "int-no-such" }));
        }

        [Fact]
        public void ForgetCustomer_QueuesRequest()
        {
            var res = Api.Send("POST", "/customer/forget", new { group_id = 200, customer_identifier = new[] { "919000000201" }, customer_id = "int-cust-1" }, Token());

            Assert.Equal(HttpStatusCode.NoContent, res.Status);
            Assert.Equal("1", Scalar("SELECT COUNT(*) FROM forget_customer_request WHERE groupid = 200 AND customeridentifier = '919000000201' AND queuestatus = 0"));
        }

        [Theory]
        [InlineData(201, "919000000201", null, "GARRONOR_GROUP_BADREQUEST")]
        [InlineData(200, "919000000299", null, "GARRONOR_CUSTOMER_PROFILE_NOTFOUND")]
        [InlineData(200, "919000000202", "int-cust-1", "GARRONOR_FC_CUSTOMERID_INVALID")]
        [InlineData(200, "919000000203", null, "GARRONOR_FC_INITIATED")]
        public void ForgetCustomer_Rejects(int groupId, string identifier, string customerId, string key)
        {
            var res = Api.Send("POST", "/customer/forget", new { group_id = groupId, customer_identifier = new[] { identifier }, customer_id = customerId }, Token());

            Assert.Equal(Db.Code(key), (int)res.Json["status_code"]);
        }

        private static Dictionary<string, string> Token()
        {
            return new Dictionary<string, string> { { "access_token", Api.Token("int-key-200") } };
        }
    }
}
