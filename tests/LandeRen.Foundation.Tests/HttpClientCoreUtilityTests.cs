/*
 * Checks HttpClientCoreUtility against a real one-request HTTP listener on the loopback address. A
 * GET has to send the context headers, the caller's id and a JWT whose issuer is the caller and
 * whose audience is the target. Failing statuses have to turn a JSON error body or a plain-text
 * body into an HttpClientException. A POST has to serialize its object as JSON. The remaining
 * tests cover the unknown-service errors, how endpoints are joined and escaped, and how an error
 * is turned into a response with a short reason phrase.
 */
using System;
using System.Collections.Specialized;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Common.Web;
using LandeRen.Foundation.HttpClient;
using LandeRen.Foundation.Web;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Xunit;

namespace LandeRen.Foundation.Tests
{
    public class HttpClientCoreUtilityTests
    {
        private static readonly IServiceType Caller = new ServiceType("caller-service");
        private static readonly IServiceType Target = new ServiceType("target-service");

        /// <summary>
        /// xUnit creates a new class instance for each test, so changes to PushbackURL stay inside
        /// one test.
        /// </summary>
        private readonly RequestContext context = new RequestContext { TenantId = "tenant-1", AuditId = "audit-1", InternalAuditId = "internal-1", LogId = "log-1" };

        /// <summary>
        /// Runs before every test. It restores AppShortName, which the unknown-source test sets to
        /// "unknown", and registers both services so that header building accepts them.
        /// </summary>
        public HttpClientCoreUtilityTests()
        {
            Common.AppContext.AppShortName = Caller.AppName;
            AllServiceTypes.Register(Caller);
            AllServiceTypes.Register(Target);
        }

        /// <summary>
        /// A one-request HTTP server on 127.0.0.1 that records what it was sent.
        /// </summary>
        private sealed class Server : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public string Url { get; }
            public NameValueCollection Headers { get; private set; }
            public string Body { get; private set; }

            public Server(HttpStatusCode status, string reply)
            {
                // Binding a TcpListener to port 0 lets the OS pick a free port. The port is read
                // and then released so HttpListener can claim it with a prefix.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                // Serves exactly one request in the background. Headers and Body are set before
                // the response is closed, so once the client call has returned the test can read
                // them.
                Task.Run(() =>
                {
                    var ctx = listener.GetContext();
                    Headers = new NameValueCollection(ctx.Request.Headers);
                    Body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.StatusCode = (int)status;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                });
            }

            public void Dispose() => listener.Close();
        }

        [Fact]
        public void DoGet_SendsServiceHeadersAndJwt_AndReturnsBody()
        {
            context.PushbackURL = "http://127.0.0.1/updates";
            using (var server = new Server(HttpStatusCode.OK, "{\"id\":1}"))
            {
                var result = HttpClientCoreUtility.DoGet(context, Target, server.Url + "api/items");

                // Tuple equality compares item by item. A 200 response gives the status, the raw
                // body and a null error.
                Assert.Equal(Tuple.Create(HttpStatusCode.OK, "{\"id\":1}", (HttpClientException)null), result);
                Assert.Equal("application/json", server.Headers["Accept"]);
                Assert.Equal("tenant-1", server.Headers["X-Tenant-Id"]);
                Assert.Equal("audit-1", server.Headers["X-Audit-Id"]);
                Assert.Equal("internal-1", server.Headers["X-Internal-Audit-Id"]);
                Assert.Equal("log-1", server.Headers["X-Log-Id"]);
                Assert.Equal("caller-service", server.Headers["X-Service-Id"]);
                // PushbackURL is sent as the notification-baseurl header. The second block below
                // checks that a null PushbackURL leaves the header out.
                Assert.Equal("http://127.0.0.1/updates", server.Headers["notification-baseurl"]);

                var authorization = server.Headers["Authorization"];
                Assert.StartsWith("Bearer ", authorization);
                // Substring(7) removes "Bearer ". ValidateToken throws, and so fails the test, if
                // the issuer, audience, signature or lifetime does not check out against the key
                // given here.
                new JwtSecurityTokenHandler().ValidateToken(authorization.Substring(7), new TokenValidationParameters
                {
                    ValidIssuer = "caller-service",
                    ValidAudience = "target-service",
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes("test-signing-key-0123456789abcde"))
                }, out _);
            }

            context.PushbackURL = null;
            using (var server = new Server(HttpStatusCode.OK, ""))
            {
                HttpClientCoreUtility.DoGet(context, Target, server.Url);
                Assert.Null(server.Headers["notification-baseurl"]);
            }
        }

        [Fact]
        public void DoGet_FailingStatus_ParsesJsonErrorOrKeepsRawBodyAsMessage()
        {
            // A JSON error body is mapped field by field onto the exception, and the raw text is
            // still returned as Item2.
            const string error = "{\"Message\":\"Not allowed\",\"ErrorCode\":\"E42\",\"ErrorNumber\":42}";
            using (var server = new Server(HttpStatusCode.Forbidden, error))
            {
                var result = HttpClientCoreUtility.DoGet(context, Target, server.Url);

                Assert.Equal(HttpStatusCode.Forbidden, result.Item1);
                Assert.Equal(error, result.Item2);
                Assert.Equal("Not allowed", result.Item3.Message);
                Assert.Equal("E42", result.Item3.ErrorCode);
                Assert.Equal(42, result.Item3.ErrorNumber);
                Assert.Equal(HttpStatusCode.Forbidden, result.Item3.StatusCode);
            }
            // A body that is not JSON becomes the exception's Message unchanged, and the status is
            // kept.
            using (var server = new Server(HttpStatusCode.BadGateway, "upstream is down"))
            {
                var result = HttpClientCoreUtility.DoGet(context, Target, server.Url);

                Assert.Equal("upstream is down", result.Item3.Message);
                Assert.Equal(HttpStatusCode.BadGateway, result.Item3.StatusCode);
            }
        }

        [Fact]
        public void DoPost_SendsObjectAsJson_AndReportsSuccessOrFailure()
        {
            using (var server = new Server(HttpStatusCode.Created, "created"))
            {
                var result = HttpClientCoreUtility.DoPost(context, Target, server.Url, new { Name = "item", Count = 2 });

                // For a 201 Created response the success flag is true and the error is null.
                Assert.Equal(Tuple.Create(true, HttpStatusCode.Created, "created", (HttpClientException)null), result);
                // Anonymous types with the same property names, types and order compare by value,
                // so this confirms that the body was JSON with Name "item" and Count 2.
                Assert.Equal(new { Name = "item", Count = 2 }, JsonConvert.DeserializeAnonymousType(server.Body, new { Name = "", Count = 0 }));
            }
            using (var server = new Server(HttpStatusCode.InternalServerError, "boom"))
            {
                var result = HttpClientCoreUtility.DoPost(context, Target, server.Url, new { Name = "item" });

                Assert.False(result.Item1);
                Assert.Equal(HttpStatusCode.InternalServerError, result.Item2);
                Assert.Equal("boom", result.Item3);
                Assert.Equal(HttpStatusCode.InternalServerError, result.Item4.StatusCode);
            }
            // The body is the JSON literal null, and the overload here sends no object. A 404
            // still produces an exception that carries the status.
            using (var server = new Server(HttpStatusCode.NotFound, "null"))
            {
                Assert.Equal(HttpStatusCode.NotFound, HttpClientCoreUtility.DoPost(context, Target, server.Url).Item4.StatusCode);
            }
        }

        [Fact]
        public void GetDefaultHeaders_UnknownSourceOrTargetService_Throws()
        {
            // Assert.Throws needs the exact type Exception. With a known source and an unknown
            // target, the error names the target.
            var unknownTarget = Assert.Throws<Exception>(() =>
                HttpClientCoreUtility.GetDefaultHeaders(context, new ServiceType("unknown"), "http://127.0.0.1/", HttpMethod.Get));
            Assert.Equal("The target service ID for the request is not a known service.", unknownTarget.Message);

            // Only the source is unknown now, so the source message is expected. The constructor
            // restores the name for the next test.
            Common.AppContext.AppShortName = "unknown";
            var unknownSource = Assert.Throws<Exception>(() =>
                HttpClientCoreUtility.GetDefaultHeaders(context, Target, "http://127.0.0.1/", HttpMethod.Get));
            Assert.Equal("The service ID for the request is not a known service.", unknownSource.Message);
        }

        [Fact]
        public void CreateEndpoint_JoinsBaseRouteActionAndQuery()
        {
            // ListDictionary keeps insertion order, which puts page before size in the query
            // strings below.
            var query = new ListDictionary { { "page", 2 }, { "size", 10 } };

            Assert.Equal("http://host/api/items", HttpClientCoreUtility.CreateEndpoint("http://host/", "/api/items"));
            // An empty action adds no path segment, and a trailing slash on the base is not
            // doubled.
            Assert.Equal("http://host/api/items?page=2&size=10", HttpClientCoreUtility.CreateEndpoint("http://host/", "/api/items", "", query));
            Assert.Equal("http://host/api/items/list", HttpClientCoreUtility.CreateEndpoint("http://host", "/api/items", "list"));
            Assert.Equal("http://host/api/items/list?page=2&size=10", HttpClientCoreUtility.CreateEndpoint("http://host/", "/api/items", "list", query));
            // Query values are percent-escaped, so space, & and = become %20, %26 and %3D and
            // cannot break the query apart.
            Assert.Equal("http://host/api/items?q=a%20b%26c%3Dd", HttpClientCoreUtility.CreateEndpoint("http://host", "/api/items", "", new ListDictionary { { "q", "a b&c=d" } }));
        }

        [Fact]
        public async Task ToHttpResponseException_CarriesStatusAndJson_WithCleanShortReason()
        {
            // The message holds CR LF, a tab and a trailing LF, followed by 600 x's, which makes
            // it longer than a reason phrase may be here.
            var error = new HttpClientException { StatusCode = HttpStatusCode.NotFound, Message = "line one\r\nline\ttwo\n" + new string('x', 600) };

            var response = error.ToHttpResponseException().Response;

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            // The reason phrase is cut to 500 characters. The 618-character cleaned message, "line
            // one line two " plus 600 x's, is longer than that.
            Assert.Equal(500, response.ReasonPhrase.Length);
            // CR LF, the tab and the lone LF each become a single space.
            Assert.StartsWith("line one line two xx", response.ReasonPhrase);
            // The response content is the exception serialized as JSON, and it keeps the full,
            // uncut message.
            var body = JsonConvert.DeserializeObject<HttpClientException>(await response.Content.ReadAsStringAsync());
            Assert.Equal(error.Message, body.Message);
            Assert.Equal(HttpStatusCode.NotFound, body.StatusCode);
        }
    }
}
