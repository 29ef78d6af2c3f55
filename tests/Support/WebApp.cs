/*
 * Runs the web program inside the test process so tests can call its pages without a network. The
 * constructor first clears users and devices, so each instance starts with no accounts, then
 * builds a TestServer from the program's Startup. All requests go through a cookie-keeping
 * handler, so a sign-in made by one request carries over to the requests that follow. The helpers
 * send GETs and url-encoded form posts and return either the raw response or its text, and
 * SignInAsAdmin builds on them to reach a signed-in state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;

namespace Express_Core.Tests
{
    /// <summary>
    /// The program's own Startup, controllers and views hosted in-process, with a client that keeps cookies
    /// like a browser and does not follow redirects.
    /// </summary>
    public class WebApp : IDisposable
    {
        /// <summary>
        /// The first administrator that SignInAsAdmin creates; tests also use these values to sign
        /// in again after switching users.
        /// </summary>
        public const string AdminEmail = "admin@example.com";
        /// <summary>
        /// Long enough to pass the eight-character password rule that the first-admin page
        /// enforces.
        /// </summary>
        public const string AdminPassword = "Passw0rd!23";

        public TestServer Server { get; private set; }
        public HttpClient Client { get; private set; }

        public WebApp()
        {
            // Must run before the server starts: with no users, the first-admin link works, and
            // with no sensors, sign-in is allowed.
            TestDb.ClearDevices();
            // The content root is the program's own folder, so its views and settings files are
            // found.
            Server = new TestServer(new WebHostBuilder().UseContentRoot(ExpressUtil.RootPath).UseStartup<Startup>());
            // The TestServer handler sits under the cookie handler, and the base address lets
            // tests pass relative URLs.
            Client = new HttpClient(new CookieHandler(Server.CreateHandler())) { BaseAddress = Server.BaseAddress };
        }

        /// <summary>
        /// Returns the body whatever the status; a redirect therefore yields its usually empty body
        /// and not the target page.
        /// </summary>
        public async Task<string> GetString(string url)
        {
            var response = await Client.GetAsync(url);
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Takes alternating names and values; with an odd count the last name is dropped, so
        /// ("a","1","b") posts only a=1.
        /// </summary>
        public async Task<HttpResponseMessage> Post(string url, params string[] pairs)
        {
            var form = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(pairs[i], pairs[i + 1]));
            // Posts as application/x-www-form-urlencoded, the same as a plain HTML form.
            return await Client.PostAsync(url, new FormUrlEncodedContent(form));
        }

        public async Task<string> PostString(string url, params string[] pairs)
        {
            // Posts and reads back only the body, for actions that answer with a short status
            // text.
            return await (await Post(url, pairs)).Content.ReadAsStringAsync();
        }

        /// <summary>Creates the first admin from the login page's link, then signs in with the login form.</summary>
        public async Task SignInAsAdmin()
        {
            // The result of this GET is ignored, since on a second call the admin already exists
            // and this step may fail.
            await GetString("/Account/CreateUserProfile?email=" + WebUtility.UrlEncode(AdminEmail) + "&password=" + WebUtility.UrlEncode(AdminPassword));
            string result = await PostString("/Account/Login", "email", AdminEmail, "password", AdminPassword);
            // The login action answers with plain text, and "Success" is the only answer that
            // means the cookie was set.
            if (result != "Success")
                throw new InvalidOperationException("Sign-in failed: " + result);
        }

        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
        }

        /// <summary>
        /// Stands in for a browser's cookie store, because the TestServer handler keeps no cookies
        /// of its own.
        /// </summary>
        private class CookieHandler : DelegatingHandler
        {
            private readonly CookieContainer cookies = new CookieContainer();

            public CookieHandler(HttpMessageHandler inner) : base(inner) { }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Stored cookies that match the request's URL are sent as a single Cookie header.
                string header = cookies.GetCookieHeader(request.RequestUri);
                if (!string.IsNullOrEmpty(header))
                    request.Headers.Add("Cookie", header);
                var response = await base.SendAsync(request, cancellationToken);
                // Every Set-Cookie value is stored against the request's URL, so a later
                // Set-Cookie, such as the one from logout, replaces the earlier cookie.
                if (response.Headers.TryGetValues("Set-Cookie", out var values))
                    foreach (var value in values)
                        cookies.SetCookies(request.RequestUri, value);
                return response;
            }
        }
    }
}
