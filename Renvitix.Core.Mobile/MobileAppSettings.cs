/*
 * Describes the configuration a mobile app needs: an integer version, a product catalog, service
 * endpoint URIs, named regex patterns for intercepting URIs, sign-in and support details, and the
 * hosts treated as internal. MobileHelper reads the intercept patterns and allowed hosts from an
 * instance of this contract.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Renvitix.Core.Mobile
{
    //Only integer value can be used to show versionin any device
    //click here to know more..
    //https://developer.android.com/guide/topics/manifest/manifest-element.html#vcode
    //https://developer.apple.com/documentation/bundleresources/information_property_list/cfbundlenumericversion

    /// <summary>
    /// Know more...
    /// https://developer.android.com/guide/topics/manifest/manifest-element.html#vcode
    /// https://developer.apple.com/documentation/bundleresources/information_property_list/cfbundlenumericversion
    /// </summary>
    public interface IMobileAppSettings
    {
        int Version { get; }
        IReadOnlyList<AppProduct> Products { get; }
        Uri Entrypoint { get; }
        Uri EntrypointPrices { get; }
        Uri EntrypointAuthIW { get; }
        Uri EntrypointValdidatePurchase { get; }
        Uri EntrypointAuthCallback { get; }
        /// <summary>
        /// Keys are the names passed to MobileHelper.RegisterIntercept; each regex is matched
        /// against a URI's full string form.
        /// </summary>
        IReadOnlyDictionary<string, Regex> InterceptUriPatterns { get; }
        string GoogleAppId { get; }
        Uri VerificationGoogleSignIn { get; }
        string SupportMailAddress { get; }
        /// <summary>
        /// MobileHelper.IsAllowedHost lowercases the host before looking it up, so entries need to
        /// be lowercase to ever match.
        /// </summary>
        IReadOnlyList<string> AllowedInternalHosts { get; }
    }

    public class AppProduct
    {
        public int IdNum { get; protected set; }
        public string RenvitixId { get; protected set; }
        public string AppStoreId { get; protected set; }
        public decimal Cost { get; protected set; }

        /// <summary>
        /// The setters are protected, so after construction only derived classes can change these
        /// values.
        /// </summary>
        public AppProduct(string renvitixIdName, string appStoreId, decimal cost)
        {
            RenvitixId = renvitixIdName;
            AppStoreId = appStoreId;
            Cost = cost;
        }
    }
}
