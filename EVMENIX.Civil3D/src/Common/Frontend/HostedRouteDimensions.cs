using System;

namespace EVMENIX.Civil3D.Common.Frontend
{
    /// <summary>
    /// Window sizes of the web routes that the plug-in and the desktop companion both host (bug
    /// report, login, account), so a route opens at the same size in either program.
    /// </summary>
    public static class HostedRouteDimensions
    {
        /// <summary>
        /// The size of the route; routes without a size of their own get the large dialog size.
        /// </summary>
        public static ModalDimensions ForRoute(string? route)
        {
            string key = (route ?? string.Empty).Trim('/').Trim();
            if (string.Equals(key, "login", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "account", StringComparison.OrdinalIgnoreCase))
            {
                return new ModalDimensions(531, 840, 400, 600);
            }

            return new ModalDimensions(1280, 840, 900, 600);
        }
    }
}
