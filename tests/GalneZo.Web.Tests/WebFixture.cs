/*
 * Provides shared test plumbing for the web app. The fixture points DataStore at a test database,
 * wipes its public schema, and builds two in-memory hosts of Program that differ only in the
 * EnableExternalIDs setting. GalleryClient wraps one HttpClient from either host. Open must run
 * first, because it fetches /Gallery to pick up the cookies and the antiforgery token that every
 * later Post sends back. Json builds on Post, failing the test on a non-success status and
 * otherwise parsing the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalneZo.Common.DataAccess;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace GalneZo.Web.Tests
{
    // Lays galnezo_web_test anew (Program lays the schema itself) and starts the app with internal and with external IDs.
    public class WebFixture : IDisposable
    {
        /// <summary>
        /// The environment variable wins, otherwise a local PostgreSQL database is used. The same
        /// string feeds both DataStore and the hosted app's ConnectionStrings:GalneZo, so the test
        /// and the app share one database.
        /// </summary>
        public static readonly string Connection = Environment.GetEnvironmentVariable("GALNEZO_WEB_TEST_CONNECTION")
            ?? "Host=127.0.0.1;Username=galnezo;Password=galnezo;Database=galnezo_web_test";

        public WebFixture()
        {
            // Must come before Scalar, which opens its connection through DataStore.
            DataStore.SetConnectionString(Connection, DataProvider.Postgresql);
            // CASCADE removes every object in public, so each run starts from an empty schema
            // whatever earlier runs left.
            Scalar("DROP SCHEMA public CASCADE; CREATE SCHEMA public;");
            Internal = Start(false);
            External = Start(true);
        }

        public WebApplicationFactory<Program> Internal { get; }

        public WebApplicationFactory<Program> External { get; }

        /// <summary>
        /// Opens a fresh connection per call and returns the first column of the first row, or null
        /// for statements that yield no rows, such as DDL.
        /// </summary>
        public static object Scalar(string sql)
        {
            using (var connection = DataStore.GetConnection())
            {
                connection.Open();
                using (var command = DataStore.GetCommand(sql, connection))
                {
                    return command.ExecuteScalar();
                }
            }
        }

        public void Dispose()
        {
            Internal.Dispose();
            External.Dispose();
        }

        /// <summary>
        /// WithWebHostBuilder returns a new factory whose settings override the app configuration,
        /// and bool.ToString gives "True" or "False". The server itself is built lazily, on the
        /// first CreateClient.
        /// </summary>
        private static WebApplicationFactory<Program> Start(bool externalIds)
        {
            return new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            {
                builder.UseSetting("ConnectionStrings:GalneZo", Connection);
                builder.UseSetting("EnableExternalIDs", externalIds.ToString());
            });
        }
    }

    // A browser tab: GET /Gallery for the cookies and the antiforgery token, then handler posts.
    public class GalleryClient
    {
        private readonly HttpClient http;
        private readonly string token;

        private GalleryClient(HttpClient http, string token)
        {
            this.http = http;
            this.token = token;
        }

        public static async Task<GalleryClient> Open(WebApplicationFactory<Program> factory)
        {
            // The factory's client keeps cookies between requests, so the antiforgery cookie set
            // by this GET travels with later posts.
            var http = factory.CreateClient();
            var html = await http.GetStringAsync("/Gallery");
            // The pattern needs name to come before value inside the same tag, and it captures the
            // value text.
            return new GalleryClient(http, Regex.Match(html, "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value);
        }

        public Task<HttpResponseMessage> Get(string path) => http.GetAsync(path);

        // Posts a JSON body {"Param0":…} when given an array, form fields when given name/value pairs.
        public Task<HttpResponseMessage> Post(string handler, object[] param = null, params string[] form)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/Gallery?handler=" + handler);
            // This header token must pair with the antiforgery cookie from Open, or the handler
            // rejects the post.
            request.Headers.Add("RequestVerificationToken", token);
            // Example: param [5, "a"] gives {"Param0":5,"Param1":"a"}, and form
            // "name","x","age","3" gives two fields. A non-null param wins over form, and an odd
            // trailing form item is dropped because form.Length / 2 rounds down.
            request.Content = param != null
                ? JsonContent.Create(param.Select((value, i) => (value, i)).ToDictionary(p => "Param" + p.i, p => p.value))
                : new FormUrlEncodedContent(Enumerable.Range(0, form.Length / 2).Select(i => new KeyValuePair<string, string>(form[2 * i], form[2 * i + 1])));
            return http.SendAsync(request);
        }

        public async Task<JsonElement> Json(string handler, object[] param = null, params string[] form)
        {
            var response = await Post(handler, param, form);
            var body = await response.Content.ReadAsStringAsync();
            // The failure message carries the handler, the numeric status and only the first body
            // line.
            Assert.True(response.IsSuccessStatusCode, handler + ": " + (int)response.StatusCode + " " + body.Split('\n')[0]);
            // An empty body yields a default JsonElement, whose ValueKind is Undefined.
            return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement;
        }
    }
}
