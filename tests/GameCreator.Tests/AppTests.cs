using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.Webkit;
using GameCreator.Droid;
using Renvitix.Core.Mobile;
using Stubs;
using Xamarin.InAppBilling;
using Xunit;

namespace GameCreator.Tests
{
	static class App
	{
		/// <summary>
		/// The page the app settles on after its loading page; the same version number shows up in
		/// the price page URL in the store test.
		/// </summary>
		public const string Landing = "https://app.portal.example/?apptype=winphone&version=10204";
		/// <summary>
		/// Tapping this opens the Google sign-in screen instead of loading it, as the sign-in tests
		/// answer that screen right afterwards.
		/// </summary>
		public const string SignIn = "https://login.portal.example/en/google/SignIn/?token=abc";
		/// <summary>
		/// Product pages under this path become purchases; a product the app does not know opens in
		/// the browser instead.
		/// </summary>
		public const string Store = "https://user.portal.example/en/store/";
		// Started before any other: MobileHelper keeps its intercept handlers first, so every test
		// that goes through an intercept uses it.
		public static readonly MainActivity Shared;
		/// <summary>
		/// With an explicit static constructor this runs before the first use of any member of App,
		/// App.Start included, so Shared is the first activity this file starts.
		/// </summary>
		static App () { Shared = Start (); }
		/// <summary>
		/// Phone.Start creates the assembly's MainLauncher activity, runs its OnCreate and the
		/// looper, and returns it; the cast expects that activity to be MainActivity.
		/// </summary>
		public static MainActivity Start () => (MainActivity)Phone.Start (typeof (MainActivity).Assembly);
	}

	// The app's settings with the purchase validation pointed at this machine.
	class LocalSettings : IMobileAppSettings
	{
		/// <summary>
		/// Every member but EntrypointAuthIW forwards to this instance, so only that one URL
		/// differs from the app's own settings.
		/// </summary>
		readonly GameCreatorSettings app = new GameCreatorSettings ();
		public LocalSettings (Uri entrypointAuthIW) { EntrypointAuthIW = entrypointAuthIW; }
		public Uri EntrypointAuthIW { get; }
		public int Version => app.Version;
		public IReadOnlyList<AppProduct> Products => app.Products;
		public Uri Entrypoint => app.Entrypoint;
		public Uri EntrypointPrices => app.EntrypointPrices;
		public Uri EntrypointValdidatePurchase => app.EntrypointValdidatePurchase;
		public Uri EntrypointAuthCallback => app.EntrypointAuthCallback;
		public IReadOnlyDictionary<string, Regex> InterceptUriPatterns => app.InterceptUriPatterns;
		public string GoogleAppId => app.GoogleAppId;
		public Uri VerificationGoogleSignIn => app.VerificationGoogleSignIn;
		public string SupportMailAddress => app.SupportMailAddress;
		public IReadOnlyList<string> AllowedInternalHosts => app.AllowedInternalHosts;
	}

	public class AppTests
	{
		[Fact]
		public void Launch_shows_the_loading_page_then_the_portal ()
		{
			// Touching Shared first lets the static constructor's launch finish before Step starts
			// recording, so only the launch below is captured.
			_ = App.Shared;
			var shown = new List<string> ();
			// Step runs once before the looper and after each message, which gives the trace: no
			// page yet, then the asset loading page, then the portal.
			Phone.Step = () => shown.Add (Phone.Foreground.Showing ().Url);
			App.Start ();
			Phone.Step = null;
			Assert.Equal (new [] { null, "file:///android_asset/index.html", App.Landing }, shown);
		}

		[Fact]
		public void Links_to_allowed_hosts_load_in_the_app_and_others_open_the_browser ()
		{
			var a = App.Start ();
			a.Tap ("https://login.portal.example/en/games/");
			Assert.Equal ("https://login.portal.example/en/games/", a.Showing ().Url);
			// This host is not allowed in the app, so the link goes to the phone's browser and the
			// page shown stays the same.
			a.Tap ("https://example.org/page");
			Assert.Equal ("https://example.org/page", Phone.Browser.ToString ());
			Assert.Equal ("https://login.portal.example/en/games/", a.Showing ().Url);
		}

		[Fact]
		public void Retry_shows_the_loading_panel_and_reloads_the_page ()
		{
			var a = App.Start ();
			// The failed load leaves the error state that Retry recovers from; Step is set only
			// afterwards, so only Retry's effects are recorded.
			a.Fail (ClientError.HostLookup);
			var shown = new List<string> ();
			// The first entry is taken before the looper runs, so Retry has already run the panel
			// script; the reload is a single looper message that ends on the portal.
			Phone.Step = () => shown.Add (a.Showing ().Script ?? a.Showing ().Url);
			a.CallInterface ("GameCreatorAppApi", "Retry");
			Phone.Step = null;
			Assert.Equal (new [] { "showLoadingPanel()", App.Landing }, shown);
		}

		[Fact]
		public void A_failed_load_shows_the_error_for_its_cause ()
		{
			var a = App.Start ();
			var general = Resource.String.loading_error_general;
			// Each case is the online flag, the error the load fails with (null makes an SSL
			// error), the expected message and the expected detail. The detail carries the code's
			// value without its sign and its name: Unknown is -1 and gives "Code: 1, Unknown".
			var cases = new (bool, ClientError?, int, string) [] {
				(false, ClientError.Connect, Resource.String.loading_error_network, ""),
				(true, ClientError.Connect, Resource.String.loading_error_decline, ""),
				(true, ClientError.HostLookup, Resource.String.loading_error_dns, ""),
				(true, ClientError.Unknown, general, " - Code: 1, Unknown"),
				(true, null, general, " - Code: 11, FailedSslHandshake"),
			};
			// Phone.Online is static, so the finally block restores it even when an assertion
			// fails.
			try {
				foreach (var (online, error, message, detail) in cases) {
					Phone.Online = online;
					a.Fail (error);
					Assert.Equal ("showErrorPanel(\"" + a.GetString (message) + detail + "\")", a.Showing ().Script);
				}
			} finally {
				Phone.Online = true;
			}
		}

		[Fact]
		public void Back_goes_through_the_portal_pages_then_closes_the_app ()
		{
			var a = App.Start ();
			// This page joins the history behind the landing page, so the first Back returns to
			// the landing page and the second one finds nothing earlier and finishes the activity.
			a.Tap ("https://app.portal.example/en/games/");
			a.Back ();
			Assert.Equal (App.Landing, a.Showing ().Url);
			Assert.False (a.IsFinishing);
			a.Back ();
			Assert.True (a.IsFinishing);
		}

		[Fact]
		public void Google_sign_in_verifies_the_token_with_the_page_to_return_to ()
		{
			var a = App.Shared;
			// Loading the landing page first makes it the page that sign-in returns to.
			a.Tap (App.Landing);
			a.Tap (App.SignIn);
			Assert.Equal ("showLoadingPanel()", a.Showing ().Script);
			Phone.Answer (Result.Ok, "player@example.com");
			Assert.Matches ("^https://login.portal.example/en/Google/VerifyAppToken/\\?idtoken=\\w+&code=\\w+&redirectUri=https%3A%2F%2Fapp.portal.example%2Fen%2Fclient%2FResult%2F%3FredirectUri%3D"
				+ "https%253A%252F%252Fapp.portal.example%252F%253Fapptype%253Dwinphone%2526version%253D10204$", a.Showing ().Url);

			// When the page carries a redirectUri query, sign-in returns to that target, here the
			// games page, and not to the page itself.
			a.Tap ("https://app.portal.example/en/?redirectUri=https%3A%2F%2Fapp.portal.example%2Fen%2Fgames%2F");
			a.Tap (App.SignIn);
			Phone.Answer (Result.Ok, "player@example.com");
			Assert.EndsWith ("%3FredirectUri%3Dhttps%253A%252F%252Fapp.portal.example%252Fen%252Fgames%252F", a.Showing ().Url);
		}

		[Fact]
		public void Canceled_google_sign_in_shows_the_page_again ()
		{
			var a = App.Shared;
			a.Tap (App.Landing);
			a.Tap (App.SignIn);
			Phone.Answer (Result.Canceled);
			Assert.Equal (App.Landing, a.Showing ().Url);
		}

		[Fact]
		public void Failed_connection_starts_its_resolution_or_reports_the_state ()
		{
			var updates = new List<bool> ();
			// SignIn opens the sign-in screen; a failure that has a resolution then replaces that
			// screen with the resolution's intent, under request code 9001.
			var resolving = new GoogleConnectionManager (App.Shared);
			resolving.SignIn (new Uri (App.Landing));
			var resolution = new Intent ("resolve");
			resolving.OnConnectionFailed (new ConnectionResult (4, PendingIntent.GetActivity (App.Shared, 0, resolution, 0)));
			Assert.Same (resolution, Phone.Screen.Value.Intent);
			Assert.Equal (9001, Phone.Screen.Value.RequestCode);

			var reporting = new GoogleConnectionManager (App.Shared);
			reporting.Update += (m, signedIn) => updates.Add (signedIn);
			reporting.SignIn (new Uri (App.Landing));
			var screen = Phone.Screen.Value.Intent;
			// Without a resolution, the manager raises Update with false and the sign-in screen
			// stays open.
			reporting.OnConnectionFailed (new ConnectionResult (4));
			Assert.Equal (new [] { false }, updates);
			Assert.Same (screen, Phone.Screen.Value.Intent);
			// The open screen is static and would otherwise reach the next test that answers or
			// checks Phone.Screen.
			Phone.Screen = null;
		}

		[Fact]
		public void Signing_in_while_signed_in_signs_out ()
		{
			var updates = new List<bool> ();
			var manager = new GoogleConnectionManager (App.Shared);
			manager.Update += (m, signedIn) => updates.Add (signedIn);
			manager.SignIn (new Uri (App.Landing));
			var resolution = PendingIntent.GetActivity (App.Shared, 0, new Intent ("resolve"), 0);
			resolution.Cancel ();
			// The resolution can't start, so the client connects, which signs in.
			manager.OnConnectionFailed (new ConnectionResult (4, resolution));
			var screen = Phone.Screen.Value.Intent;
			// The manager is already signed in, so this SignIn signs out, raising Update with
			// false and opening no new screen.
			manager.SignIn (new Uri (App.Landing));
			Assert.Equal (new [] { true, false }, updates);
			Assert.Same (screen, Phone.Screen.Value.Intent);
			Phone.Screen = null;
		}

		[Fact]
		public void Store_link_opens_the_purchase_screen_and_unpaid_buys_nothing ()
		{
			var a = App.Shared;
			// The product page is not loaded: the app shows the prices page and opens the store's
			// purchase screen for the product's SKU.
			a.Tap (App.Store + "gamecreator-business-monthly/");
			Assert.Equal ("https://app.portal.example/en/prices/?apptype=mobile&version=10204", a.Showing ().Url);
			Assert.Equal ("eu.renvitix.gamecreator.business_001", Phone.Screen.Value.Intent.GetStringExtra ("sku"));
			// Payments are not approved, so this Ok buys nothing; the second tap proves it by
			// opening the purchase screen again instead of failing as already owned.
			Phone.Answer (Result.Ok);
			a.Tap (App.Store + "gamecreator-business-monthly/");
			Assert.Equal ("eu.renvitix.gamecreator.business_001", Phone.Screen.Value.Intent.GetStringExtra ("sku"));
			Phone.Answer (Result.Canceled);
			Assert.Null (Phone.Screen);
		}

		[Fact]
		public void Unpaid_or_canceled_purchase_ends_without_completing ()
		{
			foreach (var answer in new [] { Result.Ok, Result.Canceled }) {
				var ends = new List<string> ();
				var manager = new PurchaseManager ();
				manager.OnResult += () => ends.Add ("result");
				manager.ProductsLoaded += () => manager.Purchase ("gamecreator-business-monthly");
				manager.PurchaseCompleted += () => ends.Add ("completed");
				manager.Begin (App.Shared);
				var screen = Phone.Screen.Value;
				Phone.Screen = null;
				// The result goes straight to this manager's Process and not through Phone.Answer,
				// which would deliver it to the activity.
				manager.Process (screen.RequestCode, answer, answer == Result.Ok ? new Intent (screen.Intent.Action) : null);
				Assert.Equal (new [] { "result" }, ends);
			}
		}

		[Fact]
		public async Task Approved_purchase_is_validated_and_then_owned ()
		{
			// Binding to port 0 lets the system pick a free port, which is released so that
			// HttpListener can take it.
			var port = new TcpListener (IPAddress.Loopback, 0);
			port.Start ();
			var url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/auth/";
			port.Stop ();
			var listener = new HttpListener ();
			listener.Prefixes.Add (url);
			listener.Start ();
			string method = null, form = null;
			// Serves exactly one request, keeping its method and body and closing the response so
			// that the app's call returns.
			var server = Task.Run (async () => {
				var context = await listener.GetContextAsync ();
				method = context.Request.HttpMethod;
				form = new StreamReader (context.Request.InputStream).ReadToEnd ();
				context.Response.Close ();
			});
			// MobileHelper.Settings is static, so the finally block puts the app's own settings
			// back.
			MobileHelper.Settings = new LocalSettings (new Uri (url));
			InAppBillingHandler.ApprovePayments (true);
			try {
				App.Shared.Tap (App.Store + "gamecreator-premium-monthly/");
				Phone.Answer (Result.Ok);
				await server;
				Assert.Equal ("POST", method);
				// The form is expected to hold exactly two fields in order: the escaped validate
				// URL, built from the order id, purchase token and package name, and then
				// skip=true.
				var fields = form.Split ('&');
				Assert.Matches ("^https://user.portal.example/en/store/gamecreator-premium-monthly/validate/\\?subscriptionId=GPA\\.\\w+&token=\\w+&packageName=eu.renvitix.gamecreator$",
					Uri.UnescapeDataString (fields [0].Substring ("redirectUri=".Length)));
				Assert.Equal ("skip=true", fields [1]);

				var completed = false;
				var manager = new PurchaseManager ();
				manager.ProductsLoaded += () => manager.Purchase ("gamecreator-premium-monthly");
				manager.PurchaseCompleted += () => completed = true;
				manager.Begin (App.Shared);
				Assert.True (completed);
				Assert.Null (Phone.Screen);
			} finally {
				// Turning approval off again keeps later purchases unpaid, as the other store
				// tests expect.
				InAppBillingHandler.ApprovePayments (false);
				MobileHelper.Settings = new GameCreatorSettings ();
				listener.Close ();
			}
		}

		[Fact]
		public void Unknown_product_is_not_taken ()
		{
			// Earlier tests can leave a link in Phone.Browser, so it is cleared before the tap.
			Phone.Browser = null;
			App.Shared.Tap (App.Store + "unknown/");
			// An unknown product under the store path opens in the browser and opens no purchase
			// screen.
			Assert.Equal (App.Store + "unknown/", Phone.Browser.ToString ());
			Assert.Null (Phone.Screen);
		}
	}
}
