using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace VelriRix.HttpListeners
{
    /// <summary>
    /// Requires every request to carry the connector key as the value of the
    /// Authorization header. The key is obtained from the supplied delegate
    /// each time a request is processed.
    /// </summary>
    public class SecretKeyAuthorizationFilter : AuthorizationFilterAttribute
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly Func<string> secretKey;

        public SecretKeyAuthorizationFilter(Func<string> secretKey)
        {
            this.secretKey = secretKey;
        }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var request = actionContext.Request;
            var presented = PresentedKey(request);

            // Leaving Response unset lets the request proceed; setting it below ends the request
            // with 401.
            if (KeyMatches(presented, secretKey()))
            {
                return;
            }

            // The log records method, path and address, never the presented value.
            logger.Warn(
                $"Refused {request.Method} {request.RequestUri?.AbsolutePath} from {RemoteAddress(request)}: " +
                "missing or invalid key");
            actionContext.Response = request.CreateErrorResponse(HttpStatusCode.Unauthorized, "Invalid key");
        }

        /// <summary>Returns the first Authorization header value presented by the caller.</summary>
        public static string PresentedKey(HttpRequestMessage request)
        {
            if (!request.Headers.TryGetValues("Authorization", out var values))
            {
                return null;
            }

            // Only the first value counts, compared as it stands, so a "Bearer " prefix would be
            // treated as part of the key.
            return values.FirstOrDefault();
        }

        /// <summary>
        /// Compares the SHA-256 hashes of two secrets without short-circuiting on the first mismatching byte.
        /// </summary>
        public static bool KeyMatches(string presented, string expected)
        {
            // An empty key on either side always fails, so an unset configured key never matches
            // anything.
            if (string.IsNullOrEmpty(presented) || string.IsNullOrEmpty(expected))
            {
                return false;
            }

            // Hashing gives both values a fixed 32 bytes, so the loop length does not depend on
            // how long either key is.
            using (var sha = SHA256.Create())
            {
                var presentedHash = sha.ComputeHash(Encoding.UTF8.GetBytes(presented));
                var expectedHash = sha.ComputeHash(Encoding.UTF8.GetBytes(expected));

                var diff = 0;
                for (var i = 0; i < expectedHash.Length; i++)
                {
                    // XOR is zero only for equal bytes, and OR-ing keeps any difference, so the
                    // loop never stops early.
                    diff |= presentedHash[i] ^ expectedHash[i];
                }

                return diff == 0;
            }
        }

        private static string RemoteAddress(HttpRequestMessage request)
        {
            // Falls back to "unknown" when no OWIN context or remote address is available.
            return request.GetOwinContext()?.Request.RemoteIpAddress ?? "unknown";
        }
    }
}
