using System;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using LandeRen.Foundation.Web;
using Microsoft.IdentityModel.Tokens;

namespace LandeRen.Foundation.Security.JWT
{
    /// <summary>
    /// Service-to-service authentication: issues the JWT that this service presents to another.
    /// </summary>
    public class ComponentAuthService
    {
        #region Private member.

        /// <summary>
        /// appSettings key of the JWT signing key.
        /// </summary>
        private const string SigningKeySetting = "JwtSigningKey";

        /// <summary>
        /// How long a token is valid, in minutes.
        /// </summary>
        private const int TokenLifetimeMinutes = 5;

        /// <summary>
        /// Serializes creation so that concurrent first callers all get the same instance.
        /// </summary>
        private static readonly object InstanceLock = new object();

        private static ComponentAuthService instance;

        #endregion

        #region Public Methods.

        /// <summary>
        /// Gets the shared instance.
        /// </summary>
        /// <param name="createIfNotExists">Whether to create the instance when there is none yet.</param>
        /// <returns>The shared instance, or null when there is none.</returns>
        public static ComponentAuthService GetInstance(bool createIfNotExists)
        {
            lock (InstanceLock)
            {
                // When createIfNotExists is false and nothing has been created yet, this returns
                // null.
                if (instance == null && createIfNotExists)
                {
                    instance = new ComponentAuthService();
                }
                return instance;
            }
        }

        /// <summary>
        /// Generates the Authorization header value for a call to a service.
        /// </summary>
        /// <param name="audience">The service being called.</param>
        /// <returns>"Bearer " and the signed JWT.</returns>
        public string GenerateAuthorizationHeader(IServiceType audience)
        {
            var signingKey = ConfigurationManager.AppSettings[SigningKeySetting];
            // A missing or empty setting fails the call before any token is built.
            if (string.IsNullOrEmpty(signingKey))
            {
                throw new ConfigurationErrorsException("appSettings " + SigningKeySetting + " is not set.");
            }

            // The key is the UTF-8 bytes of the setting. A receiver must derive the same bytes to
            // validate the HMAC-SHA256 signature.
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey)), SecurityAlgorithms.HmacSha256);
            var now = DateTime.UtcNow;
            // The issuer is the caller's AppShortName and the audience is the target's AppName.
            // The token carries no claims and is valid from now for 5 minutes, e.g. 10:00 to 10:05
            // UTC.
            var token = new JwtSecurityToken(Common.AppContext.AppShortName, audience.AppName, null, now, now.AddMinutes(TokenLifetimeMinutes), credentials);
            // Receivers strip this 7-character prefix to get the token.
            return "Bearer " + new JwtSecurityTokenHandler().WriteToken(token);
        }

        #endregion
    }
}
