using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Renvitix.Core.Mobile;

namespace GameCreator
{
    /// <summary>
    ///     Class for application configuration/definition
    /// </summary>
    public class GameCreatorSettings : IMobileAppSettings
    {
        /// <summary>
        ///     Current application major version
        /// </summary>
        public static readonly int version = 10204;

        private List<AppProduct> products;
        private readonly Uri entrypoint;
        private readonly Uri entrypointPrices;
        private readonly Uri entrypointAuthIW;
        private readonly Uri entrypointAuthCallback;
        private readonly Uri entrypointValdidatePurchase;
        private readonly string supportMailAddress;
        private Dictionary<string, Regex> interceptUriPatterns;
        private List<string> allowedInternalHosts;

        /// <summary>
        ///     Define GameCreator application skew and build
        /// </summary>
        public int Version
        {
            get { return version; }
        }

        /// <summary>
        ///     List of all products available for this application
        /// </summary>
        public IReadOnlyList<AppProduct> Products
        {
            get { return products; }
        }

        /// <summary>
        ///     Mail address for support contact and fallback contact
        /// </summary>
        public string SupportMailAddress
        {
            get { return supportMailAddress; }
        }

        /// <summary>
        ///     Action entry point for all landing pages
        /// </summary>
        public Uri Entrypoint
        {
            get { return entrypoint; }
        }

        /// <summary>
        ///     Expected action entry point for prices page
        /// </summary>
        public Uri EntrypointPrices
        {
            get { return entrypointPrices; }
        }

        /// <summary>
        ///     URL for login authentication
        /// </summary>
        public Uri EntrypointAuthIW
        {
            get { return entrypointAuthIW; }
        }

        /// <summary>
        ///     URL for authentication callback from Renvitix login to mobile client
        /// </summary>
        public Uri EntrypointAuthCallback
        {
            get { return entrypointAuthCallback; }
        }

        /// <summary>
        ///     URL for validating in-app purchase    
        /// </summary>
        public Uri EntrypointValdidatePurchase
        {
            get { return entrypointValdidatePurchase; }
        }

        /// <summary>
        ///     Regular expression patterns corresponding with entry points for internal functionalities
        /// </summary>
        public IReadOnlyDictionary<string, Regex> InterceptUriPatterns
        {
            get { return interceptUriPatterns; }
        }

        /// <summary>
        ///     Google login application ID
        /// </summary>
        public string GoogleAppId
        {
            get { return "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com"; }
        }

        /// <summary>
        ///     Entry point for application token verification at Google
        /// </summary>
        public Uri VerificationGoogleSignIn
        {
            // A new Uri instance is built on every read.
            get { return new Uri("https://login.portal.example/en/Google/VerifyAppToken/"); }
        }

        /// <summary>
        ///     List of all permitted hosts for internal WebView navigation
        /// </summary>
        public IReadOnlyList<string> AllowedInternalHosts
        {
            get { return allowedInternalHosts; }
        }

        /// <summary>
        ///     Instantiate a GameCreator configuration
        /// </summary>
        public GameCreatorSettings()
        {
            // Each product pairs a service identifier with a store identifier and a decimal
            // monthly price; exactly two are defined, at 5.00 and 50.00.
            products = new List<AppProduct>
            {
                new AppProduct("gamecreator-premium-monthly", "eu.renvitix.gamecreator.premium_001", 5.00M),
                new AppProduct("gamecreator-business-monthly", "eu.renvitix.gamecreator.business_001", 50.00M)
            };
            // The version is appended as a query value, so with version 10204 the landing URL ends
            // in "&version=10204"; the prices entry point below does the same.
            entrypoint =
                new Uri("https://app.portal.example/?apptype=winphone&version=" + version);
            entrypointPrices =
                new Uri("https://app.portal.example/en/prices/?apptype=mobile&version=" + version);
            entrypointAuthIW = new Uri("https://www.portal.example/auth");
            // The query ends at "redirectUri=" with no value, so anything appended to this URL's
            // text becomes the redirect value.
            entrypointAuthCallback = new Uri("https://app.portal.example/en/client/Result/?redirectUri=");
            // "{productId}" is kept as literal text in this URL; nothing in this class substitutes
            // it.
            entrypointValdidatePurchase = new Uri("https://user.portal.example/en/store/{productId}/validate/");

            supportMailAddress = "support@portal.example";
            // Both patterns are anchored with ^ and $, so a URL matches only as a whole, and
            // IgnoreCase lets scheme, host and path differ in case. The dictionary keys are the
            // names by which these patterns are looked up.
            interceptUriPatterns = new Dictionary<string, Regex>()
            {
                {
                    "GoogleSignIn",
                    new Regex(
                        @"^http[s]{0,1}:\/\/login\.portal\.example\/en\/google\/SignIn\/\?token=[a-zA-Z0-9:._\-\/%]+$",
                        RegexOptions.IgnoreCase)
                },
                {
                    "StorePurchase",
                    new Regex(
                        @"^http[s]{0,1}:\/\/user\.portal\.example\/en\/store\/([0-9a-z\-_]+)\/$",
                        RegexOptions.IgnoreCase)
                }
            };
            // Entries are bare host names with no scheme, port or path.
            allowedInternalHosts = new List<string>()
            {
                "accounts.google.com",
                "www.facebook.com",
                "m.facebook.com",
                "api.twitter.com",
                "app.portal.example",
                        "login.portal.example"
            };
        }
    }
}
