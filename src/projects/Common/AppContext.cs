namespace LandeRen.Foundation.Common
{
    /// <summary>
    /// Context of the application (service) that the library runs in.
    /// </summary>
    public static class AppContext
    {
        /// <summary>
        /// Short name of the calling service; the AppName it is registered under.
        /// </summary>
        public static string AppShortName { get; set; }
    }
}
