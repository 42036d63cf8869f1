namespace LandeRen.Foundation.HttpClient
{
    public interface IHttpClient<T1, T2>
    {
        System.Threading.Tasks.Task<T2> SendAsync(T1 t);
    }


}
