/*
 * Runs one GET and one POST against the service whose base URL is the only argument, and prints
 * what came back. First it sets and registers the caller's short name and registers the target,
 * because building the default headers throws when either service is unknown. It then builds one
 * endpoint and uses it for both calls, passing each status, body and optional HttpClientException
 * to Print.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Common.Web;
using LandeRen.Foundation.HttpClient;
using LandeRen.Foundation.Web;

namespace LandeRen.Foundation.Examples
{
    /// <summary>
    /// Calls a service through the LandeRen Foundation HTTP client: a GET, then a POST.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Anything other than exactly one argument prints the usage line and exits with code
            // 1.
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: mono ServiceCallExample.exe <target service base URL>, e.g. http://127.0.0.1:8080");
                return 1;
            }

            Common.AppContext.AppShortName = "example-service";
            AllServiceTypes.Register(new ServiceType(Common.AppContext.AppShortName));
            var target = new ServiceType("target-service");
            AllServiceTypes.Register(target);
            var context = new RequestContext { TenantId = "tenant-1", AuditId = "audit-1", InternalAuditId = "internal-audit-1", LogId = "log-1" };
            var endpoint = HttpClientCoreUtility.CreateEndpoint(args[0], "/api/items", "search", new ListDictionary { { "name", "example" } });

            var get = HttpClientCoreUtility.DoGet(context, target, endpoint);
            Print("GET " + endpoint, get.Item1, get.Item2, get.Item3);
            var post = HttpClientCoreUtility.DoPost(context, target, endpoint, new { Name = "example", Count = 1 });
            // DoPost's first item is a success flag, so its status, body and error are Items 2 to
            // 4.
            Print("POST " + endpoint, post.Item2, post.Item3, post.Item4);
            return 0;
        }

        private static void Print(string call, HttpStatusCode status, string body, HttpClientException error)
        {
            Console.WriteLine($"{call}: {(int)status} {status}");
            Console.WriteLine("Body: " + body);
            if (error != null)
            {
                Console.WriteLine("Error: " + error.Message);
                var response = error.ToHttpResponseException().Response;
                Console.WriteLine($"As HttpResponseException: {(int)response.StatusCode} {response.ReasonPhrase}");
            }
        }
    }
}
