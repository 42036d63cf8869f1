namespace LandeRen.Foundation.Web
{
    /// <summary>
    /// A service, known by its AppName.
    /// </summary>
    public class ServiceType : IServiceType
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceType"/> class.
        /// </summary>
        /// <param name="appName">Name the service is known by.</param>
        public ServiceType(string appName)
        {
            // Set only here and immutable afterwards. Null is accepted here, but registering such
            // a service throws.
            AppName = appName;
        }

        /// <summary>
        /// Name the service is known by.
        /// </summary>
        public string AppName { get; }
    }
}
