/*
 * Sends blocking HTTP calls from this service to other known services and turns the replies into
 * tuples. DoGet and DoPost build a request through GetDefaultHeaders, which resolves the source
 * and target services, attaches a service auth token and tracing headers from the request context,
 * and sets a JSON Accept header. DoSendTask sends that request through the shared Client and waits
 * for it. ParseGetResponse or ParsePostResponse then returns the status code, the raw body and,
 * for non-success codes, an HttpClientException built from the body. CreateEndpoint is a separate
 * helper that assembles the URL callers pass in as endpoint.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Common.UserMgnt.DTO;
using LandeRen.Foundation.Common.Web;
using LandeRen.Foundation.Security.JWT;
using LandeRen.Foundation.Web;
using Newtonsoft.Json;
using IHttpClient = LandeRen.Foundation.HttpClient.IHttpClient<System.Net.Http.HttpRequestMessage, System.Net.Http.HttpResponseMessage>;

namespace LandeRen.Foundation.HttpClient
{
    /// <summary>
    /// Every member is static, so the only state is Client, which all callers on all threads share.
    /// </summary>
    public class HttpClientCoreUtility
	{
		#region Private member.

	    /// <summary>
	    /// Protected and not readonly, so a derived class can assign a different IHttpClient, and
	    /// every later DoGet and DoPost goes through it.
	    /// </summary>
	    protected static IHttpClient Client = new Foundation.HttpClient.HttpClient();

        #endregion

		#region Public Methods.

		/// <summary>
		/// Sends a GET request.
		/// </summary>
		/// <param name="requestContext">request context</param>
		/// <param name="targetServiceType">The target service.</param>
		/// <param name="endpoint">End point of destination API</param>
		/// <param name="requestingUserDetails">The requesting user details.</param>
		/// <returns>response stream or error message.</returns>
		public static Tuple<HttpStatusCode, string, HttpClientException> DoGet(RequestContext requestContext, IServiceType targetServiceType, string endpoint, SOLRAZOUserAuthDetails requestingUserDetails = null)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint", "endpoint is null");
            }
            if (requestContext == null)
            {
                throw new ArgumentNullException("context", "Application Request Context is null");
            }
            // Blocks the calling thread until the reply arrives, then hands the full response to
            // ParseGetResponse.
            var response = DoSendTask(GetDefaultHeaders(requestContext, targetServiceType, endpoint, HttpMethod.Get, requestingUserDetails));
            return ParseGetResponse(response);
        }

        /// <summary>
        /// Gets the default headers.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="method">The method.</param>
        /// <param name="requestingUserDetails">The requesting user details.</param>
        /// <returns></returns>
        public static HttpRequestMessage GetDefaultHeaders(RequestContext requestContext, IServiceType targetServiceType, 
            string endpoint, HttpMethod method, SOLRAZOUserAuthDetails requestingUserDetails = null)
        {
            var httpRequestMessage = new HttpRequestMessage(method, endpoint);
            // Clearing first guarantees that application/json is the only media type in the Accept
            // header.
            httpRequestMessage.Headers.Accept.Clear();
            httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The source name comes from the application's configured short name and falls back to
            // the context's ServiceId only when that name is null or empty; the same value is
            // later sent as the service id header.
            var sourceName = !string.IsNullOrEmpty(LandeRen.Foundation.Common.AppContext.AppShortName)
                ? LandeRen.Foundation.Common.AppContext.AppShortName
                : requestContext.ServiceId;

            // Both names must resolve to registered service types, or the method throws before any
            // header is added.
            var targetService = AllServiceTypes.getFromAppName(targetServiceType.AppName);
            var sourceService = AllServiceTypes.getFromAppName(sourceName);

            //Ensure that that service being requested is a a known service at the time the call is being made.
            if (sourceService == null)
                throw new Exception("The service ID for the request is not a known service.");

            if (targetService == null)
                throw new Exception("The target service ID for the request is not a known service.");

            //generate he AUTH token
            var authToken = GetServiceAuthToken(sourceService, targetService);            
            // GetServiceAuthToken returns an empty string when token generation fails, so in that
            // case the request goes out with no Authorization header at all.
            if (!string.IsNullOrEmpty(authToken))
            {
                httpRequestMessage.Headers.Add(HttpHeader.AUTHORIZATION, authToken);
            }

            //Add additional request headers
            if (requestContext != null)
            {
                // Each value goes through Headers.Add, so a value that fails the header format
                // checks makes this method throw.
                httpRequestMessage.Headers.Add(HttpHeader.TENANT_ID, requestContext.TenantId);
                httpRequestMessage.Headers.Add(HttpHeader.AUDIT_ID, requestContext.AuditId);
                httpRequestMessage.Headers.Add(HttpHeader.INTERNAL_AUDIT_ID, requestContext.InternalAuditId);
                httpRequestMessage.Headers.Add(HttpHeader.LOG_ID, requestContext.LogId);
                httpRequestMessage.Headers.Add(HttpHeader.SERVICE_ID, sourceName);

                // The pushback header is added only when the context carries a non-empty URL.
                if (!String.IsNullOrEmpty(requestContext.PushbackURL))
                {
                    httpRequestMessage.Headers.Add(HttpHeader.PUSHBACK_URL, requestContext.PushbackURL);
                }
            }

            return httpRequestMessage;
        }

        #region DoPost overrides

        /// <summary>
        /// Sends a POST request.
        /// </summary>
        /// <param name="requestContext">The request context.</param>
        /// <param name="endpoint">End point of destination API</param>
        /// <param name="obj">The object.</param>
        /// <param name="requstingUserDetails">The requsting user details.</param>
        /// <returns>
        /// response or error message.
        /// </returns>
        public static Tuple<bool, HttpStatusCode, string, HttpClientException> DoPost(RequestContext requestContext, IServiceType targetService, string endpoint, 
            object obj = null, SOLRAZOUserAuthDetails requstingUserDetails = null)
        {
            // A non-null object is serialized with Json.NET into a UTF-8 application/json body; a
            // null object means the POST is sent with no content.
            return DoPost(requestContext, targetService, endpoint, 
                (obj == null) ? null : new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json"), 
                requstingUserDetails);
        } 

        /// <summary>
        /// Sends a POST request.
        /// </summary>
        /// <param name="endpoint">End point of destination API</param>
        /// <param name="content">The content.</param>
        /// <returns>
        /// response or error message.
        /// </returns>
        public static Tuple<bool, HttpStatusCode, string, HttpClientException> DoPost(RequestContext requestContext, IServiceType targetService,
            string endpoint, HttpContent requestContent, SOLRAZOUserAuthDetails requstingUserDetails = null)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("Endpoint", "Endpoint is null");

            }
            // The body is attached only after the default headers are built, because
            // GetDefaultHeaders creates a fresh request message with no content.
            var request = GetDefaultHeaders(requestContext, targetService, endpoint, HttpMethod.Post, requstingUserDetails);
            request.Content = requestContent;
            var response = DoSendTask(request);
            
            // Item1 of the result is the success flag, so callers can branch on it without
            // checking the status code themselves.
            return ParsePostResponse(response);

        }

        #endregion

        /// <summary>
        /// Creates the endpoint.
        /// </summary>
        /// <param name="baseAddress">The base address.</param>
        /// <param name="routePrefix">The route prefix.</param>
        /// <param name="actionName">Name of the action.</param>
        /// <param name="queryParams">The query parameters.</param>
        /// <returns></returns>
        public static string CreateEndpoint(string baseAddress, string routePrefix, string actionName = "", ListDictionary queryParams = null)
        {
            // The query string stays null when no parameters are given, and the branches below
            // test that to decide whether to append it.
            StringBuilder queryString = null;
            var path = string.Empty;
            // Only trailing slashes on the base address are trimmed; routePrefix and actionName
            // are joined as given, so routePrefix is expected to begin with a slash.
            baseAddress = baseAddress?.TrimEnd('/');

            if (queryParams != null && queryParams.Count > 0)
            {
                queryString = new StringBuilder();
                // Keys are written as given while values are converted with Convert.ToString and
                // percent-escaped, so a null value gives "key=". ListDictionary keeps insertion
                // order, so the first key gets "?" and every later one gets "&".
                foreach (string key in queryParams.Keys)
                {
                    if (queryString.Length == 0)
                    {
                        queryString.Append(string.Format("?{0}={1}", key, Uri.EscapeDataString(Convert.ToString(queryParams[key]))));
                    }
                    else
                    {
                        queryString.Append(string.Format("&{0}={1}", key, Uri.EscapeDataString(Convert.ToString(queryParams[key]))));
                    }
                }
            }
            if (string.IsNullOrEmpty(actionName))
            {
                if (queryString != null && queryString.Length > 0)
                {
                    path = baseAddress + routePrefix + queryString.ToString();
                }
                else
                {
                    path = baseAddress + routePrefix;
                }
            }
            else
            {
                if (queryString != null && queryString.Length > 0)
                {
                    path = baseAddress + routePrefix + "/" + actionName + queryString.ToString();
                }
                else
                {
                    path = baseAddress + routePrefix + "/" + actionName;
                }
            }
            return path;
        }
        #endregion

        #region Protected Methods.


        /// <summary>
        /// Executes the send message aysnc task,
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        protected static HttpResponseMessage DoSendTask(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            // Every send goes through the shared Client, so replacing Client redirects every call
            // made by this class.
            var sendtask = Client.SendAsync(request);
            // Wait blocks until the send finishes; if the send faulted or was cancelled, Wait
            // throws an AggregateException.
            sendtask.Wait();

            // When this test fails, null is returned and the parse methods receive that null.
            if (sendtask.Status == TaskStatus.RanToCompletion || request.Method.Equals(HttpMethod.Put) || request.Method.Equals(HttpMethod.Delete))
            { //it worked
                response = sendtask.Result;
            }

            return response;
        }

        /// <summary>
        /// Parses the get response into it's constituent elements.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns></returns>
        protected static Tuple<HttpStatusCode, string, HttpClientException> ParseGetResponse(HttpResponseMessage response)
        {
            // The body is read synchronously here so that it can be turned into the error object
            // when the status is not a success.
            var rawContent = response.Content.ReadAsStringAsync().Result;

            // On a 2xx status the error slot of the tuple is null.
            if (response.IsSuccessStatusCode)
            {
                return new Tuple<HttpStatusCode, string, HttpClientException>(response.StatusCode, response.Content.ReadAsStringAsync().Result, null);
            }
            HttpClientException ex;
            try
            {
                // An error body that is blank, or that deserializes to null (for example the JSON
                // literal null), still gives an empty HttpClientException, so the error slot is
                // never null on failure.
                ex = (string.IsNullOrWhiteSpace(rawContent) ? null : JsonConvert.DeserializeObject<HttpClientException>(rawContent))
                    ?? new HttpClientException();
            }
            catch
            {
                // A body that is not valid JSON, such as plain text "Not found" on a 404, makes
                // deserialization throw; that text is then kept as Message.
                ex = new HttpClientException();
                ex.Message = rawContent;
            }
            // The status code is always taken from the response and overwrites any StatusCode
            // field read from the body.
            ex.StatusCode = response.StatusCode;
            return new Tuple<HttpStatusCode, string, HttpClientException>(response.StatusCode, response.Content.ReadAsStringAsync().Result, ex);
        }

        /// <summary>
        /// Parses the Post response into it's constituent elements.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns></returns>
        protected static Tuple<bool, HttpStatusCode, string, HttpClientException> ParsePostResponse(HttpResponseMessage response)
        {
            // The body is read once and reused for both the success tuple and the error parsing.
            var rawContent = response.Content.ReadAsStringAsync().Result;

            if (response.IsSuccessStatusCode)
            {
                // Item1 is IsSuccessStatusCode, so in this branch it is always true, and in the
                // failure branch below it is always false.
                return new Tuple<bool, HttpStatusCode, string, HttpClientException>(response.IsSuccessStatusCode, response.StatusCode, rawContent, null);
            }
            HttpClientException ex = null;

            try
            {
                // The same fallbacks apply as in ParseGetResponse: blank or JSON null gives an
                // empty exception object, and text that fails to deserialize is caught below.
                ex = string.IsNullOrWhiteSpace(rawContent)
                    ? new HttpClientException()
                    : JsonConvert.DeserializeObject<HttpClientException>(rawContent) ?? new HttpClientException();
            }
            catch
            {
                ex = new HttpClientException();
                ex.Message = rawContent;
            }

            // Example: a 400 reply whose body is {"Message":"bad"} yields Message "bad" with
            // StatusCode BadRequest.
            ex.StatusCode = response.StatusCode;
            return new Tuple<bool, HttpStatusCode, string, HttpClientException>(response.IsSuccessStatusCode, response.StatusCode, rawContent, ex);
        }
        /// <summary>
        /// Gets the service authentication token.  This means the authentication prior to using a service.
        /// This is basically the issuer generating the token for the audience.
        /// </summary>
        /// <param name="issuer">The issuer.</param>
        /// <param name="audience">The audience.</param>
        /// <returns></returns>
        protected static string GetServiceAuthToken(IServiceType issuer, IServiceType audience)
        {
            // Stays empty if token generation throws, which tells GetDefaultHeaders to leave out
            // the Authorization header.
            var returnToken = string.Empty;
            try
            {
                // The token is generated for the audience only; the issuer is used solely to name
                // the event log source when generation fails.
                returnToken = ComponentAuthService.GetInstance(true).GenerateAuthorizationHeader(audience);
            }
            catch (Exception ex)
            {
                // Failures are written to the Windows event log under the issuer's app name, and
                // the source is registered on first use, so token errors never reach the caller.
                var sSource = issuer.AppName;
                if (!EventLog.SourceExists(sSource))
                    EventLog.CreateEventSource(sSource, "LandeRen.Foundation.Common.HttpClientUtility");
                EventLog.WriteEntry(sSource, ex.Message);
            }

            return returnToken;
        }

        #endregion
    }
}
