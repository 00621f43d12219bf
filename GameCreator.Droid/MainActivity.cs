/*
 * Hosts two stacked WebViews: a local page that shows loading and error panels, and the external
 * site. OnCreate first assigns settings. It then registers the Google sign-in and store-purchase
 * intercepts and attaches a CustomWebViewClient to each view. When the local page first completes,
 * the entrypoint loads in the external view. From then on, each external completion either reveals
 * the site or shows an error message. Whichever intercept starts an activity-for-result flow
 * stores its manager in activityHandler, so that OnActivityResult can forward the result to it.
 */
using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Webkit;
using Java.Interop;

using Xamarin.InAppBilling;

using System;
using System.Linq;
using System.Text.RegularExpressions;

using Renvitix.Core.Mobile;

namespace GameCreator.Droid
{
	/// <summary>
	/// Exposed to the local page's script as GameCreatorAppApi, so the error panel can trigger a
	/// reload.
	/// </summary>
	public class JavascriptAppController : Java.Lang.Object
	{
		MainActivity activity;

		public JavascriptAppController (MainActivity activity) {
			this.activity = activity;
		}

		// Mark function as a Webkit interface && export to JavaScript
		[Export]
		[JavascriptInterface]
		public void Retry()
		{
			// JavaScript interface calls arrive off the UI thread, so the WebView work is posted
			// back to the UI thread.
			activity.RunOnUiThread (() => activity.Retry());
		}
	}

	[Activity (Label = "GameCreator", MainLauncher = true,
		Icon = "@drawable/icon",
		Theme="@style/ThemeOverlay.MyNoTitleActivity",
		LaunchMode=LaunchMode.SingleTop)]
	public class MainActivity : AppCompatActivity
	{
		Android.Webkit.WebView externalWebView;
		Android.Webkit.WebView internalWebView;

		/// <summary>
		/// Either glgMgr or purMgr, whichever intercept ran last. It is null until one runs, and
		/// activity results are dropped until then.
		/// </summary>
		IActivityHandler activityHandler;

		GoogleConnectionManager glgMgr;

		/// <summary>
		/// Holds the error code of the most recent failed external load. It is reset to null on
		/// every external completion.
		/// </summary>
		ClientError? lastError;

		public void Retry()
		{
			// Reloads the current external URL and covers it with the loading panel until the next
			// completion event.
			externalWebView.LoadUrl (externalWebView.Url);
			ShowLoadingScreen ();
		}

		protected override void OnActivityResult (int requestCode, Result resultCode, Intent data)
		{
			if(activityHandler != null)
				activityHandler.Process (requestCode, resultCode, data);
			
			base.OnActivityResult (requestCode, resultCode, data);
		}

		protected override void OnCreate (Bundle savedInstanceState)
		{
			// Must come before the GoogleConnectionManager constructor, which reads GoogleAppId
			// from these settings.
			MobileHelper.Settings = new GameCreatorSettings ();

			base.OnCreate (savedInstanceState);

			SetContentView (Resource.Layout.main);

			glgMgr = new GoogleConnectionManager (this);
			// Only a signed-out update hides the loading screen. A successful sign-in continues
			// through Next instead.
			glgMgr.Update += (GoogleConnectionManager caller, bool isSignedIn) => {
				if(!isSignedIn){
					HideLoadingScreen();
				}
			};

			glgMgr.Next += (GoogleConnectionManager caller, Uri uri) =>{
				RunOnUiThread(()=> {
					ShowLoadingScreen ();
					externalWebView.LoadUrl(uri.OriginalString);
				});
			};

			// Takes redirectUri from the current external URL. The character class stops at '&',
			// so "redirectUri=abc%2Fdef&x=1" captures "abc%2Fdef", which unescapes to "abc/def".
			// If there is no match, Entrypoint is used.
			MobileHelper.RegisterIntercept ("GoogleSignIn", (Match result) => {
				var url = externalWebView.Url;

				var urlRedirect = MobileHelper.Settings.Entrypoint;

				var redirectMatch = new Regex("redirectUri=([A-Za-z%0-9:._-]+)").Match(url);
				if(redirectMatch != null && redirectMatch.Success && redirectMatch.Groups.Count > 1)
				{
					urlRedirect = new Uri(Uri.UnescapeDataString(redirectMatch.Groups[1].Value));
				}

				// The target address is escaped again and appended as text to
				// EntrypointAuthCallback.
				var callbackUri = new Uri(MobileHelper.Settings.EntrypointAuthCallback + Uri.EscapeDataString (urlRedirect.ToString()));

				// Set before SignIn starts the sign-in activity, so its result is routed to
				// glgMgr.
				activityHandler = glgMgr;
				glgMgr.SignIn(callbackUri);
				ShowLoadingScreen ();

				return true;
			});

			// Group 1 is the product id. It matches AppStoreId, RenvitixId or IdNum. A non-numeric
			// id leaves idNum at -1, so such an id matches only by string or on a product whose
			// IdNum is -1.
			MobileHelper.RegisterIntercept ("StorePurchase", (Match result) => {
				var productId = result.Groups [1].Value;

				if(!string.IsNullOrWhiteSpace(productId))
				{
					int idNum = -1;
					if(!int.TryParse(productId, out idNum))
						idNum = -1;

					var product = 
						(from p in MobileHelper.Settings.Products 
							where p.AppStoreId == productId || p.RenvitixId == productId || p.IdNum == idNum 
							select p).FirstOrDefault();

					if(product != null){
						// The external view shows the prices page while the billing flow runs over
						// it.
						externalWebView.LoadUrl(MobileHelper.Settings.EntrypointPrices.OriginalString);

						activityHandler = purMgr;

						// Reset removes ProductsLoaded handlers left from earlier purchases. It
						// runs before the new subscription, so only this product is bought once
						// the inventory loads.
						purMgr.Reset ();
						purMgr.ProductsLoaded += () => purMgr.Purchase (product);
						// Connecting leads to an inventory query. That query raises
						// ProductsLoaded, which starts the purchase.
						purMgr.Begin (this);

						return true;
					}
				}

				// A blank id or an unknown product leaves the URL unhandled by this intercept.
				return false;
			});

			var sourceView = new CustomWebViewClient ();

			externalWebView = FindViewById<Android.Webkit.WebView> (Resource.Id.webView2);
			externalWebView.SetWebViewClient(sourceView);
			var settings = externalWebView.Settings;
			settings.JavaScriptEnabled = true;
			settings.DomStorageEnabled = true;
			settings.DatabaseEnabled = true;
			sourceView.NavigationCompleted += SourceView_NavigationCompleted;

			var internalView = new CustomWebViewClient ();
			internalView.NavigationCompleted += InternalView_NavigationCompleted;
			internalWebView = FindViewById<Android.Webkit.WebView> (Resource.Id.webView1);
			internalWebView.SetWebViewClient (internalView);
			// Only the local page gets the Retry bridge. The external site does not.
			internalWebView.AddJavascriptInterface(new JavascriptAppController(this), "GameCreatorAppApi");

			// When this load completes, InternalView_NavigationCompleted starts the entrypoint
			// load.
			internalWebView.LoadUrl ("file:///android_asset/index.html");
			internalWebView.Settings.DomStorageEnabled = true;
			internalWebView.Settings.JavaScriptEnabled = true;
			internalWebView.Settings.DatabaseEnabled = true;
		}

		private void ShowLoadingScreen()
		{
			internalWebView.Visibility = Android.Views.ViewStates.Visible;
			externalWebView.Visibility = Android.Views.ViewStates.Gone;
			// showLoadingPanel is a function defined by the local page.
			internalWebView.EvaluateJavascript ("showLoadingPanel()", null);
		}

		private void HideLoadingScreen()
		{
			internalWebView.Visibility = Android.Views.ViewStates.Gone;
			externalWebView.Visibility = Android.Views.ViewStates.Visible;
		}

		private void ShowErrorScreen(string error)
		{
			internalWebView.Visibility = Android.Views.ViewStates.Visible;
			externalWebView.Visibility = Android.Views.ViewStates.Gone;
			// The message is placed inside a double-quoted JavaScript string argument.
			internalWebView.EvaluateJavascript ("showErrorPanel(\"" + error + "\")", null);
		}

		private void HideErrorScreen()
		{
			internalWebView.Visibility = Android.Views.ViewStates.Visible;
			externalWebView.Visibility = Android.Views.ViewStates.Gone;
		}

		private void InternalView_NavigationCompleted (WebViewClient sender, WebViewContentLoadingEventArgs args)
		{
			(sender as CustomWebViewClient).NavigationCompleted -= InternalView_NavigationCompleted;
			externalWebView.LoadUrl (MobileHelper.Settings.Entrypoint.OriginalString);
		}

		public override void OnBackPressed ()
		{
			// Back first walks the external view's history, then falls back to the default
			// behavior of closing the activity.
			if (externalWebView.CanGoBack ()) {
				externalWebView.GoBack ();
			} else {
				base.OnBackPressed ();
			}
		}

		private void SourceView_NavigationCompleted (WebViewClient sender, WebViewContentLoadingEventArgs args)
		{
			externalWebView = FindViewById<Android.Webkit.WebView> (Resource.Id.webView2);

			lastError = null;

			if (args.IsSuccess)
				HideLoadingScreen ();
			else {
				// Picks a message. No active network gives the network text, a connection failure
				// gives the decline text, and a DNS failure gives the dns text. Anything else gets
				// the general text plus the negated code, so Timeout (-8) becomes "Code: 8,
				// Timeout".
				var error = args.WebErrorStatus.ToString ();

				lastError = args.WebErrorStatus;

				var cm = (Android.Net.ConnectivityManager)GetSystemService (Android.Content.Context.ConnectivityService);

				Android.Net.NetworkInfo activeNetwork = cm.ActiveNetworkInfo;
				if (!(activeNetwork != null && activeNetwork.IsConnected))
					error = GetString (Resource.String.loading_error_network);
				else if(args.WebErrorStatus == Android.Webkit.ClientError.Connect)
					error = GetString (Resource.String.loading_error_decline);
				else if(args.WebErrorStatus == ClientError.HostLookup) 
					error = GetString(Resource.String.loading_error_dns);
				else
					error = GetString (Resource.String.loading_error_general) + " - Code: " + (int)args.WebErrorStatus * -1 + ", " + args.WebErrorStatus.ToString();

				ShowErrorScreen (error);
			}
		}

		/// <summary>
		/// One instance serves every purchase intercept and is reset before each use.
		/// </summary>
		private PurchaseManager purMgr = new PurchaseManager ();
	}
}
