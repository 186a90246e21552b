/*
 * Drives the integration, forget-customer and WebRTC agent features against a database reset from
 * the "integration" fixture. Most tests POST a JSON body and read either "statusCode" (string,
 * with HTTP 200) or "status_code" (integer), then query tables directly to confirm the side
 * effects. Expected error codes come from Db.Code, so the tests depend only on message keys. The
 * WebRTC test calls the library outside the web host by compiling and running a small program,
 * which has its own config built from Web.config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace GarroNor.Tests
{
    public class IntegrationTests : TestBase
    {
        private const string Url200 = "https://int200.garronor.test";

        /// <summary>
        /// xUnit creates a new instance for each test, so the fixture reloads before every test and
        /// each one starts from the same rows.
        /// </summary>
        public IntegrationTests()
        {
            Db.Fixture("integration");
        }

        /// <summary>
        /// Asserts HTTP 200 even for rejected requests, because these endpoints report failure only
        /// through the "statusCode" field.
        /// </summary>
        private static string StatusCode(string path, object body)
        {
            var res = Api.Send("POST", path, body);
            Assert.Equal(HttpStatusCode.OK, res.Status);
            return (string)res.Json["statusCode"];
        }

        private static string Scalar(string sql)
        {
            // Convert.ToString turns numbers into text and a missing row (null) into an empty
            // string.
            return Convert.ToString(Db.Scalar(sql));
        }

        [Fact]
        public void Validate_ValidInfo()
        {
            // A matching URL and team secret produce statusCode "99999"; the failure cases below
            // each produce a catalogue code instead.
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
            // Saving an unknown integration id creates the row under the team that owns the
            // secret, here 200.
            Assert.Equal("99999", StatusCode("/integration/save", new { integrationId = "int-200-a", name = "ce", imichaturl = Url200, teamsecret = "int-key-200" }));

            Assert.Equal("200", Scalar("SELECT teamid FROM integration WHERE integrationid = 'int-200-a'"));
            // The join counts only rules that have a REQUESTBODY parameter, so this checks that
            // the save created eight full rules.
            Assert.Equal("8", Scalar("SELECT COUNT(*) FROM event_rule r JOIN event_rule_param p ON p.eventruleid = r.eventruleid AND p.paramname = 'REQUESTBODY' WHERE r.teamid = 200"));
        }

        [Fact]
        public void Save_Existing_UpdatesWithoutNewRules()
        {
            // The row is inserted first so that the save takes the update path.
            Db.Exec("INSERT INTO integration (integrationid, teamid, name, imichaturl, teamsecret) VALUES ('int-200-b', 200, 'old', '" + Url200 + "', 'int-key-200')");

            Assert.Equal("99999", StatusCode("/integration/save", new { integrationId = "int-200-b", name = "new", imichaturl = Url200, teamsecret = "int-key-200" }));

            Assert.Equal("new", Scalar("SELECT name FROM integration WHERE integrationid = 'int-200-b'"));
            // Zero holds only because the fixture, rerun for every test, leaves team 200 without
            // rules; an update must not add any.
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM event_rule WHERE teamid = 200"));
        }

        [Fact]
        public void Save_IntegrationIdOfAnotherTeam_IsRejected()
        {
            Assert.Equal(Db.Code("GARRONOR_INTEGRATIONID_EXISTS").ToString(), StatusCode("/integration/save", new { integrationId = "int-201-a", name = "x", imichaturl = Url200, teamsecret = "int-key-200" }));
            // The rejected save must leave the row owned by team 201.
            Assert.Equal("201", Scalar("SELECT teamid FROM integration WHERE integrationid = 'int-201-a'"));
        }

        [Fact]
        public void Delete_RemovesIntegration()
        {
            // Delete takes snake_case "integration_id", while save uses "integrationId".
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
            // This endpoint needs an access_token header and answers 204 with no body when the
            // request is queued.
            var res = Api.Send("POST", "/customer/forget", new { group_id = 200, customer_identifier = new[] { "919000000201" }, customer_id = "int-cust-1" }, Token());

            Assert.Equal(HttpStatusCode.NoContent, res.Status);
            // A queued request is stored with queuestatus 0.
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

            // Unlike the integration endpoints, rejections here put an integer under
            // "status_code".
            Assert.Equal(Db.Code(key), (int)res.Json["status_code"]);
        }

        [Fact]
        public void WebRTC_AssignsLongestFreeAgent_AndResetFreesIt()
        {
            // Team 210 gets two free agents: 2102, updated two hours ago, and 2101, updated one
            // hour ago.
            Db.Exec("DELETE FROM webrtc_agent WHERE teamid = 210; INSERT INTO webrtc_agent (teamid, userid, loginid, busy, date_update) VALUES "
                + "(210, 2101, 'rtc.recent', 0, NOW() - INTERVAL 1 HOUR), (210, 2102, 'rtc.oldest', 0, NOW() - INTERVAL 2 HOUR)");
            string root = AppContext.BaseDirectory;
            // Walks up from the test output directory until it finds the folder that holds
            // Web.config and the compiled bin folder.
            while (!File.Exists(Path.Combine(root, "Web.config")))
            {
                root = Path.GetDirectoryName(root);
            }
            string dir = Directory.CreateTempSubdirectory("garronor-webrtc").FullName;
            // Assign prints "id:login". Trace: the first call picks the agent idle longest, 2102;
            // the second picks 2101; the third finds nobody free and prints "0:". ResetAgent then
            // frees rtc.oldest, so the fourth call returns 2102 again.
            File.WriteAllText(Path.Combine(dir, "WebRtc.cs"), @"using System; using GarroNor;
class WebRtc {
    static string Assign() { int? id = null; string login = null; SqlWebRTCActions.GetAvailableAgentDetails(210, ref id, ref login); return id + "":"" + login; }
    static void Main() {
        string first = Assign();
        Console.Write(first + "" "" + Assign() + "" "" + Assign() + "" "");
        SqlWebRTCActions.ResetAgent(210, first.Split(':')[1]);
        Console.Write(Assign());
    }
}");
            var web = XDocument.Load(Path.Combine(root, "Web.config")).Root;
            // The exe's config contains only the LOG_PATH setting and the DSN_WMS connection
            // string copied from Web.config, so the library can find its database when it runs
            // outside the web host.
            new XDocument(new XElement("configuration",
                new XElement("appSettings", web.Element("appSettings").Elements().Where(e => (string)e.Attribute("key") == "LOG_PATH")),
                new XElement("connectionStrings", web.Element("connectionStrings").Elements().Where(e => (string)e.Attribute("name") == "DSN_WMS")))).Save(Path.Combine(dir, "WebRtc.exe.config"));
            string Run(string file, string args)
            {
                var start = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
                // MONO_PATH lets the compiler and the runtime resolve GarroNor.dll and its
                // dependencies from the web project's bin folder.
                start.Environment["MONO_PATH"] = Path.Combine(root, "bin");
                using var process = Process.Start(start);
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The captured output is the failure message, so compiler or runtime errors show
                // up in the test report.
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
            Run("mcs", $"-r:{Path.Combine(root, "bin", "GarroNor.dll")} -out:{dir}/WebRtc.exe {dir}/WebRtc.cs");

            Assert.Equal("2102:rtc.oldest 2101:rtc.recent 0: 2102:rtc.oldest", Run("mono", $"{dir}/WebRtc.exe"));
            // Only the last assignment is still in effect, so both agents are busy and the sum is
            // 2.
            Assert.Equal("2", Scalar("SELECT SUM(busy) FROM webrtc_agent WHERE teamid = 210"));
            Directory.Delete(dir, true);
        }

        private static Dictionary<string, string> Token()
        {
            // Each call inserts a new token for the int-key-200 team, valid for a day.
            return new Dictionary<string, string> { { "access_token", Api.Token("int-key-200") } };
        }
    }
}
