/*
 * Abstracts sending so the transport can be replaced or stubbed.
 */
namespace LandeRen.Foundation.HttpClient
{
    public interface IHttpClient<TRequest, TResponse>
    {
        /// <summary>
        /// Callers receive the response asynchronously, as a task.
        /// </summary>
        System.Threading.Tasks.Task<TResponse> SendAsync(TRequest request);
    }


}
