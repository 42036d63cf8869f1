namespace LandeRen.Foundation.Common
{
    /// <summary>
    /// Categories of an <see cref="HttpClientException"/>.
    /// </summary>
    public enum ExceptionCategories
    {
    }
}
