/*
 * Provides the shared HTTP and database helpers used by every test class. Api sends requests to
 * the server at GARRONOR_URL and returns the status, raw body and parsed JSON; Db runs SQL on the
 * GARRONOR_DB connection, loads fixture scripts and looks up message codes. Parallel execution is
 * turned off for the whole assembly, because fixtures reset shared tables that tests in other
 * classes read.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarroNor.Tests
{
    /// <summary>
    /// An empty base class that the fixture-loading test classes derive from.
    /// </summary>
    public abstract class TestBase
    {
    }

    public static class Api
    {
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("GARRONOR_URL") ?? "http://127.0.0.1:8080";
        /// <summary>
        /// One HttpClient is reused for every request.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public static (HttpStatusCode Status, string Body, JToken Json) Send(string method, string path, object body = null, IDictionary<string, string> headers = null)
        {
            return Send(new HttpMethod(method), path, body, headers);
        }

        public static (HttpStatusCode Status, string Body, JToken Json) Send(HttpMethod method, string path, object body = null, IDictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(method, BaseUrl + path);
            if (body != null)
            {
                // A string body is sent as it is, and any other object is serialized to JSON; for
                // example "{}" stays "{}" instead of becoming a quoted string.
                request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                // TryAddWithoutValidation accepts custom headers such as access_token without
                // format checks.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            var response = client.Send(request);
            string text = response.Content.ReadAsStringAsync().Result;
            JToken json = null;
            // Bodies that are not JSON, such as JSONP or empty responses, leave Json null; Body
            // always holds the raw text.
            try { json = JToken.Parse(text); } catch { }
            return (response.StatusCode, text, json);
        }

        public static string Token(string authKey)
        {
            string token = Guid.NewGuid().ToString();
            // The token expires one day after insertion, with status 1.
            Db.Exec($"INSERT INTO api_token (teamauthkey, accesstoken, date_create, date_expire, hostname, transid, domainname, status) VALUES ('{authKey}', '{token}', NOW(), NOW() + INTERVAL 1 DAY, '127.0.0.1', UUID(), '', 1)");
            return token;
        }
    }

    public static class Db
    {
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("GARRONOR_DB") ?? "Server=127.0.0.1;Database=garronor;User ID=garronor;Password=garronor;AllowUserVariables=True";

        public static void Exec(string sql)
        {
            // Each call opens its own connection, so no state carries over between statements.
            using var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            // One command may hold several statements separated by ";", which fixtures and the
            // WebRTC setup rely on.
            new MySqlCommand(sql, connection).ExecuteNonQuery();
        }

        public static object Scalar(string sql)
        {
            using var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            // ExecuteScalar returns the first column of the first row, or null when there are no
            // rows.
            return new MySqlCommand(sql, connection).ExecuteScalar();
        }

        public static void Fixture(string name)
        {
            string dir = AppContext.BaseDirectory;
            // Searches the test directory and each parent in turn for the first one that has a
            // "fixtures" folder.
            while (!Directory.Exists(Path.Combine(dir, "fixtures")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            Exec(File.ReadAllText(Path.Combine(dir, "fixtures", name + ".sql")));
        }

        public static int Code(string key)
        {
            // Reads the langcode 1 row; a key with no row converts from null to 0.
            return Convert.ToInt32(Scalar($"SELECT messagecode FROM error_message WHERE messagekey = '{key}' AND langcode = 1"));
        }
    }
}
