namespace LandeRen.Foundation.Common.Web
{
    /// <summary>
    /// Context of the request being served.
    /// </summary>
    public class RequestContext
    {
        /// <summary>
        /// Service Id
        /// </summary>
        public string ServiceId { get; set; }

        /// <summary>
        /// Tenant Id
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// Audit Id
        /// </summary>
        public string AuditId { get; set; }

        /// <summary>
        /// Internal Audit Id
        /// </summary>
        public string InternalAuditId { get; set; }

        /// <summary>
        /// Log Id
        /// </summary>
        public string LogId { get; set; }

        /// <summary>
        /// Pushback URL for the service, that gives updates.
        /// </summary>
        public string PushbackURL { get; set; }
    }
}
