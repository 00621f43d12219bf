// Stand-in for the Android platform (Mono.Android) and AppCompat: the members the app calls, doing
// plain work on this machine. No page is fetched or drawn; Stubs.Phone at the end is the phone itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Webkit;

namespace Java.Lang { public class Object { } }

namespace Java.Interop { public class ExportAttribute : Attribute { } }

namespace Android.Runtime
{
	public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }
	public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.OS { public class Bundle : Java.Lang.Object { } }

namespace Android.Graphics { public class Bitmap : Java.Lang.Object { } }

namespace Android.Net.Http { public class SslError : Java.Lang.Object { } }

namespace Android.Util
{
	/// <summary>
	/// Each method writes a level letter, the tag and the message to standard error instead of the
	/// Android log; Error formats its arguments first.
	/// </summary>
	public static class Log
	{
		public static void Debug (string tag, string msg) => Console.Error.WriteLine ("D/" + tag + ": " + msg);
		public static void Warn (string tag, string msg) => Console.Error.WriteLine ("W/" + tag + ": " + msg);
		public static void Error (string tag, string format, params object[] args) => Console.Error.WriteLine ("E/" + tag + ": " + string.Format (format, args));
	}
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object
	{
		readonly string text;
		Uri (string text) { this.text = text; }
		public static Uri Parse (string text) => new Uri (text);
		public string Host => System.Uri.TryCreate (text, UriKind.Absolute, out var uri) ? uri.Host : null;
		public override string ToString () => text;
	}

	/// <summary>
	/// Always reports connected, where Android's NetworkInfo gives the network's actual state.
	/// </summary>
	public class NetworkInfo : Java.Lang.Object { public bool IsConnected => true; }

	public class ConnectivityManager : Java.Lang.Object
	{
		// Android gives no active network while the phone is offline.
		public NetworkInfo ActiveNetworkInfo => Stubs.Phone.Online ? new NetworkInfo () : null;
	}
}

namespace Android.Content.PM { public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance } }

namespace Android.Content
{
	public class Context : Java.Lang.Object
	{
		public const string ConnectivityService = "connectivity";
		/// <summary>
		/// Read from the package attribute of AndroidManifest.xml in the output folder on every
		/// call, not from an installed package.
		/// </summary>
		public string PackageName => (string)XElement.Load (Stubs.Phone.File ("AndroidManifest.xml")).Attribute ("package");
		// Only ActionView is served: the phone's browser opens the link.
		public void StartActivity (Intent intent) => Stubs.Phone.Browser = intent.Action == Intent.ActionView ? intent.Data : throw new ActivityNotFoundException ();
	}

	public class ActivityNotFoundException : Exception { }

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		readonly Dictionary<string, string> extras = new Dictionary<string, string> ();
		public Intent (string action, Android.Net.Uri uri = null) { Action = action; Data = uri; }
		public string Action { get; }
		public Android.Net.Uri Data { get; }
		public Intent PutExtra (string name, string value) { extras [name] = value; return this; }
		public string GetStringExtra (string name) => extras.TryGetValue (name, out var value) ? value : null;
		public override string ToString () => Action + string.Concat (extras.Select (e => " " + e.Key + "=" + e.Value));
	}

	public class IntentSender { public class SendIntentException : Exception { } }
}

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	public class View : Java.Lang.Object
	{
		public View (Context context) { Context = context; }
		public Context Context { get; }
		public ViewStates Visibility { get; set; }
	}

	public class ViewGroup : View
	{
		public ViewGroup (Context context) : base (context) { }
		public List<View> Children { get; } = new List<View> ();
	}
}

namespace Android.Widget { public class FrameLayout : Android.Views.ViewGroup { public FrameLayout (Context context) : base (context) { } } }

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1 }

	[AttributeUsage (AttributeTargets.Class)]
	public class ActivityAttribute : Attribute
	{
		public string Label, Icon, Theme;
		public bool MainLauncher;
		public Android.Content.PM.LaunchMode LaunchMode;
	}

	public class PendingIntent : Java.Lang.Object
	{
		readonly Intent intent;
		bool canceled;
		PendingIntent (Intent intent) { this.intent = intent; }
		/// <summary>
		/// The request code and flags are ignored and every call makes a new PendingIntent, where
		/// Android may hand back an existing matching one.
		/// </summary>
		public static PendingIntent GetActivity (Context context, int requestCode, Intent intent, int flags) => new PendingIntent (intent);
		public void Cancel () => canceled = true;
		internal void Send (Activity activity, int requestCode)
		{
			if (canceled)
				throw new IntentSender.SendIntentException ();
			activity.StartActivityForResult (intent, requestCode);
		}
	}

	public class Activity : Context
	{
		readonly Dictionary<int, Android.Views.View> views = new Dictionary<int, Android.Views.View> ();
		public Android.Views.View ContentView { get; private set; }
		public bool IsFinishing { get; private set; }

		protected virtual void OnCreate (Android.OS.Bundle savedInstanceState) { }
		protected virtual void OnActivityResult (int requestCode, Result resultCode, Intent data) { }
		public virtual void OnBackPressed () => Finish ();
		public void Finish () => IsFinishing = true;
		/// <summary>
		/// Runs the action at once on the calling thread, even off the UI thread, where Android
		/// would post it to the UI thread.
		/// </summary>
		public void RunOnUiThread (Action action) => action ();
		/// <summary>
		/// Only the connectivity service is known, as a new manager on every call; any other name
		/// gives null, where Android returns many other services.
		/// </summary>
		public object GetSystemService (string name) => name == ConnectivityService ? new Android.Net.ConnectivityManager () : null;
		/// <summary>
		/// Starts nothing: it records the activity, intent and request code as the phone's open
		/// screen, replacing any screen already open.
		/// </summary>
		public void StartActivityForResult (Intent intent, int requestCode) => Stubs.Phone.Screen = (this, intent, requestCode);
		internal void Create () => OnCreate (null);
		internal void Deliver (int requestCode, Result resultCode, Intent data) => OnActivityResult (requestCode, resultCode, data);

		// The app's Resource class (made by aapt) names each id.
		FieldInfo[] Resources (string kind) => GetType ().Assembly.GetTypes ().Single (t => t.DeclaringType?.Name == "Resource" && t.Name == kind).GetFields ();
		string ResourceName (string kind, int id) => Resources (kind).Single (f => (int)f.GetValue (null) == id).Name;

		public void SetContentView (int layoutResID) => ContentView = Inflate (XElement.Load (Stubs.Phone.File ("Resources/layout/" + ResourceName ("Layout", layoutResID) + ".xml")));

		/// <summary>
		/// Builds views by matching each element's name to a View type in this assembly; only
		/// android:id and child elements are read and every other attribute is ignored, unlike
		/// Android's inflater.
		/// </summary>
		Android.Views.View Inflate (XElement element)
		{
			var type = typeof (Activity).Assembly.GetTypes ().Single (t => t.Name == element.Name.LocalName && typeof (Android.Views.View).IsAssignableFrom (t));
			var view = (Android.Views.View)Activator.CreateInstance (type, this);
			var id = (string)element.Attribute (XName.Get ("id", "http://schemas.android.com/apk/res/android"));
			if (id != null)
				views [(int)Resources ("Id").Single (f => f.Name == id.Substring (id.IndexOf ('/') + 1)).GetValue (null)] = view;
			foreach (var child in element.Elements ())
				((Android.Views.ViewGroup)view).Children.Add (Inflate (child));
			return view;
		}

		public T FindViewById<T> (int id) where T : Android.Views.View => views.TryGetValue (id, out var view) ? (T)view : null;

		public string GetString (int resId)
		{
			var name = ResourceName ("String", resId);
			return XElement.Load (Stubs.Phone.File ("Resources/values/strings.xml")).Elements ("string").Single (s => (string)s.Attribute ("name") == name).Value;
		}
	}
}

namespace Android.Support.V7.App { public class AppCompatActivity : Android.App.Activity { } }

namespace Android.Webkit
{
	public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, FailedSslHandshake = -11, FileNotFound = -14 }

	[AttributeUsage (AttributeTargets.Method)]
	public class JavascriptInterfaceAttribute : Attribute { }

	public class WebSettings
	{
		public bool JavaScriptEnabled { get; set; }
		public bool DomStorageEnabled { get; set; }
		public bool DatabaseEnabled { get; set; }
	}

	public interface IWebResourceRequest { Android.Net.Uri Url { get; } }

	class WebResourceRequest : IWebResourceRequest
	{
		public WebResourceRequest (string url) { Url = Android.Net.Uri.Parse (url); }
		public Android.Net.Uri Url { get; }
	}

	public class WebResourceError : Java.Lang.Object
	{
		internal WebResourceError (ClientError errorCode) { ErrorCode = errorCode; }
		public ClientError ErrorCode { get; }
	}

	public class SslErrorHandler : Java.Lang.Object { }

	public class WebViewClient : Java.Lang.Object
	{
		public WebViewClient () { }
		protected WebViewClient (IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { }
		public virtual void OnPageStarted (WebView view, string url, Android.Graphics.Bitmap favicon) { }
		public virtual void OnPageFinished (WebView view, string url) { }
		public virtual void OnLoadResource (WebView view, string url) { }
		public virtual bool ShouldOverrideUrlLoading (WebView view, string url) => false;
		public virtual bool ShouldOverrideUrlLoading (WebView view, IWebResourceRequest request) => false;
		public virtual void OnReceivedError (WebView view, ClientError errorCode, string description, string failingUrl) { }
		public virtual void OnReceivedError (WebView view, IWebResourceRequest request, WebResourceError error) { }
		public virtual void OnReceivedSslError (WebView view, SslErrorHandler handler, Android.Net.Http.SslError error) { }
	}

	public class WebView : Android.Views.View
	{
		const string Asset = "file:///android_asset/";
		WebViewClient client = new WebViewClient ();
		readonly List<string> history = new List<string> ();
		int index = -1;
		readonly Dictionary<string, Java.Lang.Object> interfaces = new Dictionary<string, Java.Lang.Object> ();

		public WebView (Context context) : base (context) { }
		public string Url { get; private set; }
		public string Script { get; private set; } // the last script run, as the page would show it
		public WebSettings Settings { get; } = new WebSettings ();
		public void SetWebViewClient (WebViewClient client) => this.client = client;
		public void AddJavascriptInterface (Java.Lang.Object obj, string interfaceName) => interfaces [interfaceName] = obj;
		/// <summary>
		/// Runs no script and never calls the result callback; it only keeps the text.
		/// </summary>
		public void EvaluateJavascript (string script, object resultCallback) => Script = script;

		// The page calls a method that the app exposed with [JavascriptInterface].
		public void CallInterface (string interfaceName, string method)
		{
			var obj = interfaces [interfaceName];
			obj.GetType ().GetMethods ().Single (m => m.Name == method && m.IsDefined (typeof (JavascriptInterfaceAttribute))).Invoke (obj, null);
		}

		public void LoadUrl (string url) => Load (() => {
			if (url != Url) {
				history.RemoveRange (++index, history.Count - index);
				history.Add (url);
			}
			return url;
		});

		public bool CanGoBack () => index > 0;
		public void GoBack () => Load (() => history [--index]);

		// A link the user follows in the page.
		public void Tap (string url)
		{
			if (!client.ShouldOverrideUrlLoading (this, new WebResourceRequest (url)))
				LoadUrl (url);
		}

		// The page shown loads again and fails: with that error, or with an SSL error when null.
		public void Fail (ClientError? error) => Load (() => Url, error ?? ClientError.FailedSslHandshake, error == null);

		// Pages load on the phone's looper, after the code that asked for them, as on Android.
		void Load (Func<string> go, ClientError? error = null, bool ssl = false) => Stubs.Phone.Post (() => {
			var url = go ();
			// Only a missing asset file fails by itself; any other URL loads without being fetched
			// unless Fail names an error.
			if (url.StartsWith (Asset) && !File.Exists (Stubs.Phone.File ("Assets/" + url.Substring (Asset.Length))))
				error = ClientError.FileNotFound;
			Url = url;
			client.OnPageStarted (this, url, null);
			if (ssl)
				client.OnReceivedSslError (this, new SslErrorHandler (), new Android.Net.Http.SslError ());
			else if (error != null)
				client.OnReceivedError (this, new WebResourceRequest (url), new WebResourceError (error.Value));
			client.OnPageFinished (this, url);
		});
	}
}

namespace Stubs
{
	// The phone: its looper, network, browser and the screen opened for a result; the device's actions
	// on a started activity are its extension methods.
	public static class Phone
	{
		static readonly Queue<Action> looper = new Queue<Action> ();
		public static Action Step; // called before the looper runs and after each message
		public static Activity Foreground { get; private set; } // the last started
		public static bool Online = true;
		public static Android.Net.Uri Browser;
		public static (Activity Activity, Intent Intent, int RequestCode)? Screen;

		public static string File (string path) => Path.Combine (AppContext.BaseDirectory, path);
		internal static void Post (Action message) => looper.Enqueue (message);

		public static void Run ()
		{
			Step?.Invoke ();
			while (looper.Count > 0) {
				looper.Dequeue () ();
				Step?.Invoke ();
			}
		}

		// Starts the app's activity marked MainLauncher, as Android does.
		public static Activity Start (Assembly app)
		{
			Foreground = (Activity)Activator.CreateInstance (app.GetTypes ().Single (t => t.GetCustomAttribute<ActivityAttribute> ()?.MainLauncher == true));
			Foreground.Create ();
			Run ();
			return Foreground;
		}

		public static IEnumerable<WebView> WebViews (this Activity activity) => ((Android.Views.ViewGroup)activity.ContentView).Children.OfType<WebView> ();
		// The topmost visible view, as the layout stacks them.
		public static WebView Showing (this Activity activity) => activity.WebViews ().LastOrDefault (v => v.Visibility == Android.Views.ViewStates.Visible);

		public static void Tap (this Activity activity, string url) => Do (() => activity.Showing ().Tap (url));
		public static void Fail (this Activity activity, ClientError? error) => Do (() => activity.WebViews ().Single (v => v.Url != null && v.Url.StartsWith ("http")).Fail (error));
		public static void CallInterface (this Activity activity, string interfaceName, string method) => Do (() => activity.Showing ().CallInterface (interfaceName, method));
		public static void Back (this Activity activity) => Do (activity.OnBackPressed);

		// The user answers the screen opened for a result; Ok carries the account chosen on it, if any.
		public static void Answer (Result result, string account = null)
		{
			var screen = Screen ?? throw new InvalidOperationException ("no screen is open");
			Screen = null;
			var data = result == Result.Ok ? new Intent (screen.Intent.Action).PutExtra ("account", account) : null;
			Do (() => screen.Activity.Deliver (screen.RequestCode, result, data));
		}

		static void Do (Action action)
		{
			action ();
			Run ();
		}
	}
}
