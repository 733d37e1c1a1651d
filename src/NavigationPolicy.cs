/*
 * Classifies absolute URLs: internal ones stay in the embedded view, and external ones may open in
 * the system browser.
 */
using System;

namespace SpotyclipDesktop
{
    internal static class NavigationPolicy
    {
        public const string Home = "https://app.example/";

        public static bool IsInternal(string value)
        {
            Uri uri;
            // Needs an exact host match and port 443, so look-alike subdomains, other ports and
            // user-info forms all fail.
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == "https"
                && uri.Host == "app.example"
                && uri.Port == 443
                && uri.UserInfo.Length == 0;
        }

        public static bool IsExternal(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.Scheme == "https"
                && uri.UserInfo.Length == 0;
        }
    }
}
