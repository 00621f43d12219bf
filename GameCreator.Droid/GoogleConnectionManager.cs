using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Gms.Auth.Api;
using Android.Gms.Auth.Api.SignIn;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.OS;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;

using Java.Lang;

using Result = Android.App.Result;

using Renvitix.Core.Mobile;

namespace GameCreator.Droid
{
	public delegate void OnUpdateCallback (GoogleConnectionManager caller, bool isSignedIn);
	public delegate void OnNextCallback (GoogleConnectionManager caller, Uri uri);

	public class GoogleConnectionManager : Java.Lang.Object, IActivityHandler,
	GoogleApiClient.IConnectionCallbacks ,GoogleApiClient.IOnConnectionFailedListener 
	{
		private const string TAG = "MainActivity";
		private const int RC_SIGN_IN = 9001;

		public AppCompatActivity MainActivity { get; protected set; }

		private GoogleApiClient mGoogleApiClient;

		private bool mIsResolving = false;

		/* Should we automatically resolve ConnectionResults when possible? */
		private bool mShouldResolve = false;

		private bool isSignedIn;

		private Uri redirectUri;

		public GoogleConnectionManager (AppCompatActivity activity)
		{
			MainActivity = activity;

			GoogleSignInOptions gso = new GoogleSignInOptions.Builder (GoogleSignInOptions.DefaultSignIn)
				.RequestEmail ()
				.RequestProfile()
				.RequestIdToken (MobileHelper.Settings.GoogleAppId)
				.RequestServerAuthCode (MobileHelper.Settings.GoogleAppId)
				.Build();

			mGoogleApiClient = new GoogleApiClient.Builder (activity)
				.AddConnectionCallbacks (this)
				.AddOnConnectionFailedListener (this)
				.AddApi (Auth.GOOGLE_SIGN_IN_API, gso)
				.AddScope(new Android.Gms.Common.Apis.Scope("profile"))
				.Build ();
		}

		public void SignIn(Uri uri)
		{
			redirectUri = uri;

			if (!isSignedIn && !mIsResolving) {
				mShouldResolve = true;
				var signInIntent = Auth.GoogleSignInApi.GetSignInIntent (mGoogleApiClient);
				MainActivity.StartActivityForResult (signInIntent, RC_SIGN_IN);
			} else {
				SignOut ();
			}
		}

		public async void SignOut()
		{
			if (isSignedIn && !mIsResolving) {
				if (mGoogleApiClient.IsConnected) {
					Auth.GoogleSignInApi.SignOut (mGoogleApiClient);
					DoUpdate (false);
				}
			}
		}

		public async void Disconnect ()
		{
			if (mGoogleApiClient.IsConnected) {
				Auth.GoogleSignInApi.SignOut (mGoogleApiClient);
				Auth.GoogleSignInApi.RevokeAccess (mGoogleApiClient);
				mGoogleApiClient.Disconnect (); 
			}
		}

		public void OnConnected (Bundle connectionHint)
		{
			// onConnected indicates that an account was selected on the device, that the selected
			// account has granted any requested permissions to our app and that we were able to
			// establish a service connection to Google Play services.
			Log.Debug (TAG, "onConnected:" + connectionHint);
			mIsResolving = false;
			mShouldResolve = false;

			DoUpdate (true);
		}

		public void OnConnectionSuspended (int cause)
		{
			// The connection to Google Play services was lost for some reason.
			Log.Warn (TAG, "onConnectionSuspended:" + cause);
		}

		public void OnConnectionFailed (ConnectionResult result)
		{
			// Could not connect to Google Play Services.  The user needs to select an account,
			// grant permissions or resolve an error in order to sign in. Refer to the javadoc for
			// ConnectionResult to see possible error codes.
			Log.Debug (TAG, "onConnectionFailed:" + result);

			if (!mIsResolving && mShouldResolve) {
				if (result.HasResolution) {
					try {
						result.StartResolutionForResult (MainActivity, RC_SIGN_IN);
						mIsResolving = true;
					} catch (Android.Content.IntentSender.SendIntentException e) {
						Android.Util.Log.Error (TAG, "Could not resolve ConnectionResult.", e);                
						mIsResolving = false;
						mGoogleApiClient.Connect ();                 
					}
				} else {
					// Could not resolve the connection result, report the current state.
					OnError (result);
				}
			} else {
				// Show the signed-out UI
				DoUpdate (false);
			}
		}

		public event OnUpdateCallback Update;

		public event OnNextCallback Next;

		public void DoUpdate (bool isSignedIn)
		{
			this.isSignedIn = isSignedIn;

			if (Update != null)
				Update (this, isSignedIn);
		}

		public void OnError (ConnectionResult result)
		{
			if (Update != null)
				Update (this, isSignedIn);
		}

		public void Process (int requestCode, Result resultCode, Intent data)
		{
			if (requestCode == RC_SIGN_IN) {
				if (resultCode != Result.Ok) {
					// Signed out, don't try resolving.
					mShouldResolve = false;
				}

				mIsResolving = false;

				GoogleSignInResult result = Auth.GoogleSignInApi.GetSignInResultFromIntent (data);
				GoogleSignInAccount account = result.SignInAccount;

				if (result.IsSuccess) {
					var idToken = account.IdToken;

					var uri = MobileHelper.Settings.VerificationGoogleSignIn.OriginalString;

					if (uri.Contains ("?"))
						uri += "&";
					else
						uri += "?";

					uri += "idtoken=" + idToken + "&code=" + account.ServerAuthCode;

					if (redirectUri != null)
						uri += "&redirectUri=" + Uri.EscapeDataString(redirectUri.OriginalString);
					
					OnNext(new Uri(uri));
				} else {
					DoUpdate (false);
				}
			}
		}

		protected void OnNext (Uri uri)
		{
			if(Next != null)
				Next (this, uri);
		}
	}
}
