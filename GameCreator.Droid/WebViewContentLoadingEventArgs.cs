/*
 * Immutable outcome of a web view load, raised through NavigationCompleted. The error code is
 * Unknown on success, and the URI is null for SSL failures.
 */
using System;
using Android.Webkit;

namespace GameCreator.Droid
{
	public delegate void NavigationCompleted (WebViewClient sender, WebViewContentLoadingEventArgs args);

	public sealed class WebViewContentLoadingEventArgs
	{
		public WebViewContentLoadingEventArgs (bool success, ClientError errorCode, Uri uri)
		{
			IsSuccess = success;
			WebErrorStatus = errorCode;
			Uri = uri;
		}

		public bool IsSuccess { get; private set; }
		public Uri Uri { get; private set; }
		public ClientError WebErrorStatus { get; private set; }
	}
}
