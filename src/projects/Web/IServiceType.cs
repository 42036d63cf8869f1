namespace LandeRen.Foundation.Web
{
    /// <summary>
    /// A service of the back end.
    /// </summary>
    public interface IServiceType
    {
        /// <summary>
        /// Name the service is known by.
        /// </summary>
        string AppName { get; }
    }
}
