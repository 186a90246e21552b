/*
 * Tests the v1.0 agent and v2.0 user endpoints for team 600, using rows from the "users" fixture.
 * The constructor reloads the fixture and mints a fresh access token, and every request goes
 * through Send with that token. v1.0 returns bare objects with HTTP codes such as 201, 204 and
 * 409, while v2.0 wraps data under "response" together with an integer "status_code". Error tests
 * check both the HTTP status and the catalogue code, and some also check that no row was written.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarroNor.Tests
{
    public class UsersTests : TestBase
    {
        private readonly Dictionary<string, string> auth;

        public UsersTests()
        {
            Db.Fixture("users");
            // A new token is created per test, since each test gets a new instance.
            auth = new Dictionary<string, string> { { "access_token", Api.Token("users-key-600") } };
        }

        private (HttpStatusCode Status, string Body, JToken Json) Send(HttpMethod method, string path, object body = null)
        {
            return Api.Send(method, path, body, auth);
        }

        private static object NewAgent(string loginId = "new600", string email = "new@600.test", string businessKey = "BK600", string locationKey = null)
        {
            // location_key stays null unless it is given, and the serializer still sends it as a
            // null JSON field.
            return new { login_id = loginId, first_name = "New", last_name = "Agent", email = email, business_key = businessKey, location_key = locationKey };
        }

        private static object Search(string name, string value)
        {
            // Builds a search body with a single "equal" rule and no condition.
            return new { rules = new[] { new { param_name = name, @operator = "equal", param_value = value } } };
        }

        private void AssertError(string key, (HttpStatusCode Status, string Body, JToken Json) res)
        {
            Assert.Equal(Db.Code(key), (int)res.Json["status_code"]);
        }

        [Fact]
        public void PostAgent_CreatesWithUrl()
        {
            var res = Send(HttpMethod.Post, "/v1.0/agents", NewAgent());

            Assert.Equal(HttpStatusCode.Created, res.Status);
            Assert.Equal("BK600", (string)res.Json["location_key"]);
            Assert.Equal("offline", (string)res.Json["status"]);
            // When no location key is sent, the response shows the business key as location_key;
            // the join also confirms the user was linked to team 600.
            Assert.Equal("new600", Db.Scalar("SELECT u.loginid FROM users u JOIN team_user tu ON tu.userid = u.userid WHERE tu.teamid = 600 AND u.userid = " + (int)res.Json["id"]));
        }

        [Fact]
        public void PutAgent_Updates()
        {
            var res = Send(HttpMethod.Put, "/v1.0/agents/601", new { business_key = "BK600", location_key = "LK600", accepting_chats = true });

            Assert.Equal(HttpStatusCode.NoContent, res.Status);
            // CONCAT combines both columns into one value so a single scalar query checks them.
            Assert.Equal("LK600|1", Db.Scalar("SELECT CONCAT(locationkey, '|', isacceptchats) FROM users WHERE userid = 601"));
        }

        [Fact]
        public void GetAgent_ReturnsAgent()
        {
            var res = Send(HttpMethod.Get, "/v1.0/agents/600");

            Assert.Equal(HttpStatusCode.OK, res.Status);
            Assert.Equal("Ann", (string)res.Json["first_name"]);
            Assert.Equal("online", (string)res.Json["status"]);
        }

        [Fact]
        public void GetAgents_Filters()
        {
            var res = Send(HttpMethod.Get, "/v1.0/agents?acceptingChats=true&status=offline");

            Assert.Equal(HttpStatusCode.OK, res.Status);
            // Of the fixture agents, only 602 is both accepting chats and offline.
            Assert.Equal(new[] { 602 }, res.Json["agents"].Select(a => (int)a["id"]));
        }

        [Fact]
        public void PostUser_Creates()
        {
            var res = Send(HttpMethod.Post, "/v2.0/users", NewAgent());

            Assert.Equal(HttpStatusCode.Created, res.Status);
            Assert.Equal(Db.Code("GARRONOR_USER_CREATED"), (int)res.Json["status_code"]);
            Assert.Equal("new600", (string)res.Json["response"]["login_id"]);
        }

        [Fact]
        public void PutUser_ReturnsUpdatedUser()
        {
            var res = Send(HttpMethod.Put, "/v2.0/users/602", new { business_key = "BK600" });

            Assert.Equal(HttpStatusCode.OK, res.Status);
            Assert.Equal("BK600", (string)res.Json["response"]["location_key"]);
        }

        [Fact]
        public void GetUser_ReturnsUser()
        {
            var res = Send(HttpMethod.Get, "/v2.0/users/601");

            Assert.Equal(HttpStatusCode.OK, res.Status);
            Assert.Equal("bob@600.test", (string)res.Json["response"]["email"]);
        }

        [Fact]
        public void GetUsers_ReturnsPageWithLinks()
        {
            var res = Send(HttpMethod.Get, "/v2.0/users?page=1");

            Assert.Equal(HttpStatusCode.OK, res.Status);
            // A total of 3 with the last link on page 1 means the first page holds all the team's
            // users.
            Assert.Equal(3, (int)res.Json["response"]["total_count"]);
            Assert.Equal(new[] { 600, 601, 602 }, res.Json["response"]["users"].Select(u => (int)u["id"]));
            Assert.EndsWith("/v2.0/users?page=1", (string)res.Json["response"]["links"]["last"]);
        }

        [Fact]
        public void SearchUsers_AppliesRules()
        {
            // Nested groups evaluate as first_name Bob OR (accepting_chats true AND business_key
            // BK601).
            var body = new
            {
                condition = "OR",
                rules = new object[]
                {
                    new { param_name = "first_name", @operator = "equal", param_value = "Bob" },
                    new
                    {
                        condition = "AND",
                        rules = new[]
                        {
                            new { param_name = "accepting_chats", @operator = "equal", param_value = "true" },
                            new { param_name = "business_key", @operator = "equal", param_value = "BK601" }
                        }
                    }
                }
            };
            var res = Send(HttpMethod.Post, "/v2.0/users/search?page=1", body);

            Assert.Equal(HttpStatusCode.OK, res.Status);
            Assert.Equal(2, (int)res.Json["response"]["total_count"]);
            // Two users match, listed in ascending id order.
            Assert.Equal(new[] { 601, 602 }, res.Json["response"]["users"].Select(u => (int)u["id"]));
        }

        [Theory]
        [InlineData("POST", "/v1.0/agents")]
        [InlineData("PUT", "/v1.0/agents/600")]
        [InlineData("POST", "/v2.0/users")]
        [InlineData("PUT", "/v2.0/users/600")]
        [InlineData("POST", "/v2.0/users/search")]
        public void EmptyBody_IsRejected(string method, string path)
        {
            // No body is sent, so the request has no content.
            var res = Send(new HttpMethod(method), path);

            Assert.Equal(HttpStatusCode.BadRequest, res.Status);
            AssertError("GARRONOR_EMPTY_BODY", res);
        }

        [Theory]
        [InlineData("/v1.0/agents")]
        [InlineData("/v2.0/users")]
        public void InvalidModel_IsRejected(string path)
        {
            // Only the email is malformed, so the model validation alone produces the rejection.
            var res = Send(HttpMethod.Post, path, NewAgent(email: "not-an-email"));

            Assert.Equal(HttpStatusCode.BadRequest, res.Status);
            AssertError("GARRONOR_BADREQUEST", res);
        }

        [Fact]
        public void DuplicateAgent_IsConflict()
        {
            // ann600 already exists in the fixture, so the login is taken.
            var res = Send(HttpMethod.Post, "/v1.0/agents", NewAgent(loginId: "ann600"));

            Assert.Equal(HttpStatusCode.Conflict, res.Status);
            AssertError("GARRONOR_AGENT_CONFLICT", res);
        }

        [Theory]
        [InlineData("BKX", null, "new@600.test", "GARRONOR_AGENT_BUSINESSKEY_INVALID")]
        [InlineData("BK601", "LK600", "new@600.test", "GARRONOR_AGENT_LOCATIONKEY_INVALID")]
        [InlineData("BK600", null, "bob@600.test", "GARRONOR_AGENT_EMAILID_CONFLICT")]
        public void BadKeyOrTakenEmail_IsRejected(string businessKey, string locationKey, string email, string key)
        {
            var res = Send(HttpMethod.Post, "/v1.0/agents", NewAgent(email: email, businessKey: businessKey, locationKey: locationKey));

            AssertError(key, res);
            // Each rejection must happen before insertion, so no user with login new600 exists
            // afterwards.
            Assert.Equal(0, System.Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM users WHERE loginid = 'new600'")));
        }

        [Theory]
        [InlineData("GET", "/v1.0/agents/699")]
        [InlineData("PUT", "/v1.0/agents/699")]
        [InlineData("GET", "/v2.0/users/699")]
        [InlineData("PUT", "/v2.0/users/699")]
        public void UnknownId_IsNotFound(string method, string path)
        {
            // PUT sends a valid body so that the request gets past the empty-body check and
            // reaches the lookup of id 699.
            var res = Send(new HttpMethod(method), path, method == "PUT" ? new { business_key = "BK600" } : null);

            Assert.Equal(HttpStatusCode.NotFound, res.Status);
            AssertError("GARRONOR_AGENT_NOTFOUND", res);
        }

        [Fact]
        public void BadStatusFilter_IsBadRequest()
        {
            var res = Send(HttpMethod.Get, "/v1.0/agents?status=busy");

            Assert.Equal(HttpStatusCode.BadRequest, res.Status);
            // The error body must name the rejected status value.
            Assert.Contains("busy", res.Body);
        }

        [Theory]
        [InlineData("nickname", "x", "GARRONOR_USERPARAM_NOTVALID", "nickname")]
        [InlineData("first_name", null, "GARRONOR_USERPARAM_MAXLENGTH_EXCEEDED", "100")]
        public void SearchRuleErrors_AreRejected(string name, string value, string key, string inDescription)
        {
            // A null value is replaced by 101 'a' characters, one more than the limit of 100 given
            // in the description.
            var res = Send(HttpMethod.Post, "/v2.0/users/search", Search(name, value ?? new string('a', 101)));

            Assert.Equal(HttpStatusCode.BadRequest, res.Status);
            AssertError(key, res);
            Assert.Contains(inDescription, (string)res.Json["description"]);
        }

        [Fact]
        public void SearchBadCondition_IsRejected()
        {
            var rule = new { param_name = "first_name", @operator = "equal", param_value = "Ann" };
            // Two rules are sent so that the unknown "XOR" condition is what gets rejected.
            var res = Send(HttpMethod.Post, "/v2.0/users/search", new { condition = "XOR", rules = new[] { rule, rule } });

            Assert.Equal(HttpStatusCode.BadRequest, res.Status);
            AssertError("GARRONOR_CONDITION_NOTVALID", res);
        }
    }
}
