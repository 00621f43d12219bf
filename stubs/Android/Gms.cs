// Stand-in for Google Play services sign-in: the members the app calls, with no Google server behind
// them. The sign-in screen is answered on the phone; an account chosen there signs in.
using System;
using Android.App;
using Android.Content;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common;
using Android.Gms.Common.Apis;

namespace Android.Gms.Common
{
	public class ConnectionResult
	{
		readonly int statusCode;
		readonly PendingIntent resolution;
		public ConnectionResult (int statusCode, PendingIntent resolution = null) { this.statusCode = statusCode; this.resolution = resolution; }
		public bool HasResolution => resolution != null;
		public void StartResolutionForResult (Activity activity, int requestCode) => resolution.Send (activity, requestCode);
		public override string ToString () => "ConnectionResult{statusCode=" + statusCode + "}";
	}
}

namespace Android.Gms.Common.Apis
{
	public class Api { }

	public class Scope : Java.Lang.Object { public Scope (string scopeUri) { } }

	public class GoogleApiClient : Java.Lang.Object
	{
		public interface IConnectionCallbacks
		{
			void OnConnected (Android.OS.Bundle connectionHint);
			void OnConnectionSuspended (int cause);
		}

		public interface IOnConnectionFailedListener { void OnConnectionFailed (ConnectionResult result); }

		IConnectionCallbacks callbacks;
		public bool IsConnected { get; private set; }

		/// <summary>
		/// Connects at once and calls OnConnected synchronously with a null bundle, where Google
		/// Play services connects asynchronously and reports later.
		/// </summary>
		public void Connect ()
		{
			IsConnected = true;
			callbacks?.OnConnected (null);
		}

		public void Disconnect () => IsConnected = false;

		public class Builder
		{
			readonly GoogleApiClient client = new GoogleApiClient ();
			public Builder (Context context) { }
			public Builder AddConnectionCallbacks (IConnectionCallbacks listener) { client.callbacks = listener; return this; }
			/// <summary>
			/// The failure listener is dropped here, so this client never reports a connection
			/// failure; the real builder registers it.
			/// </summary>
			public Builder AddOnConnectionFailedListener (IOnConnectionFailedListener listener) => this;
			public Builder AddApi (Api api, GoogleSignInOptions options) => this;
			public Builder AddScope (Scope scope) => this;
			public GoogleApiClient Build () => client;
		}
	}
}

namespace Android.Gms.Auth.Api
{
	public static class Auth
	{
		public static readonly Common.Apis.Api GOOGLE_SIGN_IN_API = new Common.Apis.Api ();
		public static readonly GoogleSignInApi GoogleSignInApi = new GoogleSignInApi ();
	}
}

namespace Android.Gms.Auth.Api.SignIn
{
	public class GoogleSignInOptions : Java.Lang.Object
	{
		public static readonly GoogleSignInOptions DefaultSignIn = new GoogleSignInOptions ();

		public class Builder
		{
			public Builder (GoogleSignInOptions options) { }
			public Builder RequestEmail () => this;
			public Builder RequestProfile () => this;
			public Builder RequestIdToken (string serverClientId) => this;
			public Builder RequestServerAuthCode (string serverClientId) => this;
			public GoogleSignInOptions Build () => new GoogleSignInOptions ();
		}
	}

	public class GoogleSignInApi
	{
		public Intent GetSignInIntent (GoogleApiClient client) => new Intent ("com.google.android.gms.auth.GOOGLE_SIGN_IN");
		// The stand-in keeps no session on a server for these to end.
		public void SignOut (GoogleApiClient client) { }
		public void RevokeAccess (GoogleApiClient client) { }

		public GoogleSignInResult GetSignInResultFromIntent (Intent data)
		{
			// Success rests only on an "account" extra in the returned intent, where the real API
			// reads the sign-in result that Google Play services put into it.
			return new GoogleSignInResult (data?.GetStringExtra ("account") == null ? null : new GoogleSignInAccount ());
		}
	}

	public class GoogleSignInResult
	{
		internal GoogleSignInResult (GoogleSignInAccount account) { SignInAccount = account; }
		public GoogleSignInAccount SignInAccount { get; }
		public bool IsSuccess => SignInAccount != null;
	}

	public class GoogleSignInAccount
	{
		// Tokens are made for each sign-in.
		internal GoogleSignInAccount ()
		{
			IdToken = Guid.NewGuid ().ToString ("N");
			ServerAuthCode = Guid.NewGuid ().ToString ("N");
		}

		public string IdToken { get; }
		public string ServerAuthCode { get; }
	}
}
