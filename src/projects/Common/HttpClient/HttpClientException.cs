using System;
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using Newtonsoft.Json;

namespace LandeRen.Foundation.Common
{
	/// <summary>
	/// HttpClient Custom Exception
	/// </summary>
	public class HttpClientException
	{
	    /// <summary>
	    /// A plain data holder, not a System.Exception, so it can be deserialized from an error
	    /// response body. Its property names are what the JSON fields are matched against.
	    /// </summary>
	    public string Message { get; set; }

	    public string ErrorCode { get; set; }

	    public string ExceptionMessage { get; set; }

	    public string ExceptionType { get; set; }

	    public string StackTrace { get; set; }

	    public HttpStatusCode StatusCode { get; set; }

	    public int ErrorNumber { get; set; }

	    public string ResourceId { get; set; }

	    public ExceptionCategories Category { get; set; }

	    public string ExceptionCategoryString { get; set; }

	    public IDictionary Substitutions { get; set; }

        #region ToString overrides.

        public override string ToString()
	    {
	        // Shows ExceptionMessage, not Message. Example: "NotFound: Item missing".
	        return $"{StatusCode}: {ExceptionMessage}";
	    }
        #endregion

    }

    public static class ResponseExtension
    {
        public static HttpResponseException ToHttpResponseException(this HttpClientException exceptionHelperObject)
        {
            var response = new HttpResponseMessage(exceptionHelperObject.StatusCode)
            {
                StatusCode = exceptionHelperObject.StatusCode,
                Content = new StringContent(JsonConvert.SerializeObject(exceptionHelperObject))
            };
            //Remove All characters that are not acceptable in Reason prase. For example Enter, Tab and Newline
            var sourceString = ReplaceSpecialCharacters(exceptionHelperObject.Message, " ");
            // Reason phrases must be single-line and are capped here at 500 characters. An
            // 800-character message keeps only its first 500.
            response.ReasonPhrase = sourceString.Substring(0, Math.Min(sourceString.Length, 500));

            return new HttpResponseException(response);
        }

        static string ReplaceSpecialCharacters(this string sourceString, string replacingString = " ")
        {
            if (string.IsNullOrEmpty(sourceString))
            {
                // A null or empty message gives an empty reason phrase, so Substring never sees
                // null.
                return string.Empty;
            }
            // "\r\n", a lone "\r", "\n" and "\t" each become one replacement, so a CRLF pair
            // yields a single space, not two.
            return Regex.Replace(sourceString, @"\r\n?|\n|\t", replacingString);
        }
    }

    /// <summary>
    /// HTTP headers
    /// </summary>
    public static class HttpHeader
    {
        /// <summary>
        /// Authorization header
        /// </summary>
        public const string AUTHORIZATION = "Authorization";

        /// <summary>
        /// Tenant Id
        /// </summary>
        public const string TENANT_ID = "X-Tenant-Id";

        /// <summary>
        /// Audit Id
        /// </summary>
        public const string AUDIT_ID = "X-Audit-Id";

        /// <summary>
        /// Internal Audit Id
        /// </summary>
        public const string INTERNAL_AUDIT_ID = "X-Internal-Audit-Id";

        /// <summary>
        /// Log Id
        /// </summary>
        public const string LOG_ID = "X-Log-Id";

        /// <summary>
        /// Service Id
        /// </summary>
        public const string SERVICE_ID = "X-Service-Id";

        /// <summary>
        /// Pushback URL for the service, that gives updates.
        /// </summary>
        public const string PUSHBACK_URL = "notification-baseurl";
    }
}
