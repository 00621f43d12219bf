/*
 * Keeps app-wide settings in a static property, which must be assigned before IsAllowedHost or
 * RegisterIntercept are called, because both read it directly. RegisterIntercept binds a named
 * pattern from those settings to a handler. Intercept then tries each handler on a URI and reports
 * whether one took it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Renvitix.Core.Mobile
{
    public static class MobileHelper
    {
        /// <summary>
        /// Keyed by the Regex instance itself, so Add throws if that same instance is registered a
        /// second time.
        /// </summary>
        private static Dictionary<Regex, Func<Match, bool>> interceptPatterns = new Dictionary<Regex, Func<Match, bool>>();

        private static IMobileAppSettings settings = null;
        public static IMobileAppSettings Settings
        {
            get
            {
                return settings;
            }
            set
            {
                settings = value;
            }
        }

        public static bool IsAllowedHost(string host)
        {
            return !string.IsNullOrWhiteSpace(host)
                 && settings.AllowedInternalHosts.Contains(host.ToLower());
        }

        public static void RegisterIntercept(string name, Func<Match, bool> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException("name");
            }

            // The dictionary indexer throws KeyNotFoundException when the settings define no
            // pattern under this name.
            var pattern = settings.InterceptUriPatterns[name];
            interceptPatterns.Add(pattern, action);
        }

        public static bool Intercept(Uri uri)
        {
            var isIntercepted = false;
            foreach (var kv in interceptPatterns)
            {
                var url = uri.ToString();
                var match = kv.Key.Match(url);
                // A handler that returns false lets the loop try later patterns; with nothing
                // registered the method returns false.
                if (match != null && match.Success && kv.Value(match))
                {
                    isIntercepted = true;
                    break;
                }
            }
            return isIntercepted;
        }
    }
}
