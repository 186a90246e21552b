/*
 * Checks server-wide behaviour over HTTP: unknown routes, the cached message catalogue and
 * controller creation. Each test sends a request through Api.Send and compares the code in the
 * JSON body with the one Db.Code reads from error_message, so expectations follow the catalogue
 * rather than fixed numbers. The refresh test edits a shared catalogue row and always puts it
 * back, because other tests read the same database.
 */
using System;
using System.Net;
using System.Net.Http;
using Xunit;

namespace GarroNor.Tests
{
    public class InfraTests
    {
        [Theory]
        [InlineData("GET")]
        [InlineData("POST")]
        public void UnknownRouteAnswersInvalidPage(string method)
        {
            var result = Api.Send(new HttpMethod(method), "/no/such/page", method == "POST" ? "{}" : null);
            // Unknown routes return the code as a string under "statusCode", so the catalogue
            // integer is converted to text before comparing.
            Assert.Equal(Db.Code("GARRONOR_INVALID_PAGE").ToString(), (string)result.Json["statusCode"]);
        }

        [Fact]
        public void RefreshMakesTheNextLookupReadTheCatalogueAgain()
        {
            string original = (string)Db.Scalar("SELECT message FROM error_message WHERE messagekey = 'GARRONOR_INVALID_PAGE'");
            string changed = "Changed " + Guid.NewGuid();
            // Loads the original description into the server's cache before the row changes, so
            // the next lookup can show the cached value.
            Api.Send(HttpMethod.Get, "/no/such/page");
            try
            {
                Db.Exec($"UPDATE error_message SET message = '{changed}' WHERE messagekey = 'GARRONOR_INVALID_PAGE'");
                // The cached text is still served even though the database row has already
                // changed.
                Assert.Equal(original, (string)Api.Send(HttpMethod.Get, "/no/such/page").Json["description"]);
                Assert.Equal(HttpStatusCode.NoContent, Api.Send(HttpMethod.Get, "/refresh").Status);
                Assert.Equal(changed, (string)Api.Send(HttpMethod.Get, "/no/such/page").Json["description"]);
            }
            finally
            {
                // Restoring the row and refreshing in finally leaves both the database and the
                // cache as they were, even when an assertion fails.
                Db.Exec($"UPDATE error_message SET message = '{original}' WHERE messagekey = 'GARRONOR_INVALID_PAGE'");
                Api.Send(HttpMethod.Get, "/refresh");
            }
        }

        [Theory]
        [InlineData("GET", "/v2.0/chats")]
        [InlineData("GET", "/v2.0/users/1")]
        public void ControllersWithDependenciesAreCreated(string method, string path)
        {
            var result = Api.Send(new HttpMethod(method), path, method == "POST" ? "{}" : null);
            // These routes report the code as an integer under "status_code", not as the string
            // "statusCode" seen above.
            Assert.Equal(Db.Code("GARRONOR_INVALID_FORMAT"), (int)result.Json["status_code"]);
        }
    }
}
