/*
 * Decides where each WebView navigation goes and reports when a load ends. A link is first offered
 * to MobileHelper.Intercept, which can consume it. A URL whose host is not in AllowedInternalHosts
 * is opened by another app through an ActionView intent. Any other URL loads in the view.
 * NavigationCompleted reports failure for SSL and load errors. It reports success when a page
 * finishes, but only if the newRequest flag shows that a navigation started after the last error.
 */
using System;
using System.Linq;

using Android.Content;
using Android.Graphics;
using Android.Net.Http;
using Android.Runtime;
using Android.Webkit;

using Renvitix.Core.Mobile;

namespace GameCreator.Droid
{
	public class CustomWebViewClient : WebViewClient
	{
		/// <summary>
		/// Set when a navigation starts and cleared by every error callback. If an error is
		/// followed by OnPageFinished, no success event is raised.
		/// </summary>
		bool newRequest;

		public CustomWebViewClient ()
		{
		}

		protected CustomWebViewClient (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		public override void OnPageStarted (WebView view, string url, Bitmap favicon)
		{
			newRequest = true;

			base.OnPageStarted (view, url, favicon);
		}

		public override bool ShouldOverrideUrlLoading (WebView view, string url)
		{
			newRequest = true;

			Uri uri = new Uri (url);
			string host = uri.Host;

			// A URI that Intercept accepts is consumed, and the view loads nothing.
			if(MobileHelper.Intercept(uri))
				return true;

			// URLs with an empty host, such as the file: URL of the local page, always stay in the
			// view.
			if (!string.IsNullOrWhiteSpace (host)
				&& !MobileHelper.Settings.AllowedInternalHosts.Contains (host)) {
				// Returning true stops the WebView, so the external URL is shown only by the app
				// that handles the intent.
				Intent intent = new Intent (Intent.ActionView, Android.Net.Uri.Parse (url));
				view.Context.StartActivity (intent);
				return true;
			}

			return base.ShouldOverrideUrlLoading (view, url);
		}

		/// <summary>
		/// Newer callback that receives the request object. Its logic matches the string overload
		/// above.
		/// </summary>
		public override bool ShouldOverrideUrlLoading (WebView view, IWebResourceRequest request)
		{
			newRequest = true;

			var uri = request.Url;
			string host = uri.Host;

			// The Android URI is converted to System.Uri by way of its string form, because
			// Intercept takes a System.Uri.
			if(MobileHelper.Intercept(new Uri(uri.ToString())))
				return true;

			if (!string.IsNullOrWhiteSpace (host)
				&& !MobileHelper.Settings.AllowedInternalHosts.Contains (host)) {
				Intent intent = new Intent (Intent.ActionView, uri);
				view.Context.StartActivity (intent);
				return true;
			}

			return base.ShouldOverrideUrlLoading (view, request);
		}

		public event NavigationCompleted NavigationCompleted;

		public override void OnReceivedSslError (WebView view, SslErrorHandler handler, SslError error)
		{
			// No URI is available for SSL failures, so the event carries null.
			if (NavigationCompleted != null)
				NavigationCompleted (this, new WebViewContentLoadingEventArgs (false, ClientError.FailedSslHandshake, null));

			this.newRequest = false;
			base.OnReceivedSslError (view, handler, error);
		}

		public override void OnReceivedError (WebView view, [GeneratedEnum] ClientError errorCode, string description, string failingUrl)
		{
			if (NavigationCompleted != null)
				NavigationCompleted (this, new WebViewContentLoadingEventArgs (false, errorCode, new Uri (failingUrl)));

			this.newRequest = false;
			base.OnReceivedError (view, errorCode, description, failingUrl);
		}

		public override void OnReceivedError (WebView view, IWebResourceRequest request, WebResourceError error)
		{
			if (NavigationCompleted != null)
				NavigationCompleted (this, new WebViewContentLoadingEventArgs (false, error.ErrorCode, new Uri (request.Url.ToString ())));

			this.newRequest = false;
			base.OnReceivedError (view, request, error);
		}

		public override void OnLoadResource (WebView view, string url)
		{
			base.OnLoadResource (view, url);
		}

		public override void OnPageFinished (WebView view, string url)
		{
			// Success is reported only while newRequest is still true, so a page that finishes
			// after an error stays on the error screen.
			if (NavigationCompleted != null && this.newRequest)
				NavigationCompleted (this, new WebViewContentLoadingEventArgs (true, ClientError.Unknown, new Uri (url)));

			base.OnPageFinished (view, url);
		}
	}
}
