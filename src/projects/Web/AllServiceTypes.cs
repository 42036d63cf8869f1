using System.Collections.Concurrent;

namespace LandeRen.Foundation.Web
{
    /// <summary>
    /// The services known to this process.
    /// </summary>
    public static class AllServiceTypes
    {
        #region Private member.

        /// <summary>
        /// Concurrent so that registration and lookup may run on several threads. Keys are AppNames
        /// compared case-sensitively.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IServiceType> Services = new ConcurrentDictionary<string, IServiceType>();

        #endregion

        #region Public Methods.

        /// <summary>
        /// Makes a service known, under its AppName.
        /// </summary>
        /// <param name="serviceType">The service.</param>
        public static void Register(IServiceType serviceType)
        {
            // Registering an AppName again replaces the earlier entry. A null AppName throws.
            Services[serviceType.AppName] = serviceType;
        }

        /// <summary>
        /// Gets the service registered under an AppName.
        /// </summary>
        /// <param name="appName">Name of the service.</param>
        /// <returns>The service, or null when none is known by that name.</returns>
        public static IServiceType getFromAppName(string appName)
        {
            IServiceType serviceType = null;
            // Checked because TryGetValue throws on a null key; a null name yields null instead.
            if (appName != null)
            {
                Services.TryGetValue(appName, out serviceType);
            }
            return serviceType;
        }

        #endregion
    }
}
