/*
 * SiteFixture runs start.sh on a free loopback port once for the "site" collection and runs it
 * with "stop" when the collection is done. SiteClient stands for one browser with its own cookie
 * jar, sending GETs and POSTs to the fixture's URL. Each request blocks on its result and asserts
 * HTTP 200, so server-side failures surface in the response body rather than the status.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

namespace Norvano.VW.Plf.Web.Core.Tests
{
    /// <summary>Starts the site as the README does (start.sh on a free port) for the tests of a collection.</summary>
    public sealed class SiteFixture : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binary's folder to the first folder that contains
        /// start.sh. Other tests read the site's log file relative to it.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Url;

        public SiteFixture()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is stopped so start.sh
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string output = Run(port.ToString());
            // The last line start.sh prints is taken as the site URL.
            Url = output.Trim().Split('\n').Last();
        }

        public void Dispose()
        {
            Run("stop");
        }

        private static string Run(string argument)
        {
            var start = new ProcessStartInfo(Path.Combine(Root, "start.sh"), argument) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["PLF_NO_BUILD"] = "1";
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full stdout pipe cannot stall
                // the script. A non-zero exit throws with that output in the message.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("start.sh " + argument + " failed: " + output);
                return output;
            }
        }

        private static string FindRoot(string folder)
        {
            // TrimEnd('/') makes GetDirectoryName step up one real level for a path ending in a
            // slash.
            while (!File.Exists(Path.Combine(folder, "start.sh")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }

    /// <summary>One browser session (its own cookie jar) against the site's client handler.</summary>
    public class SiteClient
    {
        public readonly CookieContainer Cookies = new CookieContainer();
        public readonly string Url;
        private readonly HttpClient _http;

        public SiteClient(SiteFixture site)
        {
            Url = site.Url;
            // The handler uses the public Cookies container. Cookies added before a request, as
            // the device test does, are sent, and the session cookie set by Start is kept for
            // later calls.
            _http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies });
        }

        public static SiteClient SignIn(SiteFixture site, string user)
        {
            var client = new SiteClient(site);
            client.Start(user);
            return client;
        }

        public string Start(string user)
        {
            // Language is always 1. A null user leaves out RVWRTQS_REQUSER, giving an anonymous
            // start.
            return Get("RVWRTQS_OPR=session&RVWRTQS_REQTYPE=start&RVWRTQS_LANG=1" + (user == null ? "" : "&RVWRTQS_REQUSER=" + user));
        }

        public string Get(string query)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, Url + "?" + query)).Content.ReadAsStringAsync().Result;
        }

        public string Post(string query, string body)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, Url + "?" + query) { Content = new StringContent(body) }).Content.ReadAsStringAsync().Result;
        }

        public HttpResponseMessage Send(HttpRequestMessage request)
        {
            HttpResponseMessage response = _http.SendAsync(request).Result;
            // Any status other than 200 fails the calling test at once.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response;
        }
    }
}
