/*
 * Checks the static MobileHelper through its public surface: intercept registration and its
 * argument checks, dispatch of links to registered handlers, host allow-listing, and one resource
 * string. Every test assigns fresh GameCreatorSettings first, because MobileHelper state is static
 * and the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using GameCreator.Resx;
using Renvitix.Core.Mobile;
using Xunit;

// MobileHelper and the stand-in phone are the process's own, as on a device.
[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace GameCreator.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void RegisterIntercept_checks_its_arguments ()
		{
			MobileHelper.Settings = new GameCreatorSettings ();
			// A null action or a blank name throws ArgumentNullException naming that parameter,
			// while an unknown intercept name throws KeyNotFoundException.
			Assert.Equal ("action", Assert.Throws<ArgumentNullException> (() => MobileHelper.RegisterIntercept ("StorePurchase", null)).ParamName);
			Assert.Equal ("name", Assert.Throws<ArgumentNullException> (() => MobileHelper.RegisterIntercept (" ", m => true)).ParamName);
			Assert.Throws<KeyNotFoundException> (() => MobileHelper.RegisterIntercept ("Unknown", m => true));
		}

		[Fact]
		public void Intercept_stops_at_the_first_handler_that_answers_true ()
		{
			var calls = new List<string> ();
			// Each answers only for this test's product id, so the app's links pass them by.
			Func<string, bool, Func<Match, bool>> handler = (name, answer) => m => {
				calls.Add (name);
				return answer && m.Groups [1].Value == "library-test";
			};
			MobileHelper.Settings = new GameCreatorSettings ();
			MobileHelper.RegisterIntercept ("StorePurchase", handler ("declines", false));
			// Registering one name twice on the same settings throws; each fresh settings object
			// allows one more registration.
			Assert.Throws<ArgumentException> (() => MobileHelper.RegisterIntercept ("StorePurchase", handler ("twice", true)));
			MobileHelper.Settings = new GameCreatorSettings ();
			MobileHelper.RegisterIntercept ("StorePurchase", handler ("takes", true));
			MobileHelper.Settings = new GameCreatorSettings ();
			MobileHelper.RegisterIntercept ("StorePurchase", handler ("never", true));

			// The host matches regardless of case. The first handler declines and the second
			// answers true, so the third is never called.
			Assert.True (MobileHelper.Intercept (new Uri ("https://USER.portal.example/en/store/library-test/")));
			Assert.Equal (new [] { "declines", "takes" }, calls);
			// The longer path is expected to get no true answer.
			Assert.False (MobileHelper.Intercept (new Uri ("https://user.portal.example/en/store/library-test/more/")));
		}

		[Fact]
		public void IsAllowedHost_lowercases_the_host ()
		{
			MobileHelper.Settings = new GameCreatorSettings ();
			Assert.True (MobileHelper.IsAllowedHost ("App.Portal.EXAMPLE"));
			// A host that links are intercepted from is still refused by the allow-list.
			Assert.False (MobileHelper.IsAllowedHost ("user.portal.example"));
			Assert.False (MobileHelper.IsAllowedHost (" "));
		}

		[Fact]
		public void NoNetworkConnection_comes_from_the_resources ()
		{
			// The invariant culture makes the lookup return the neutral resource text on any
			// machine.
			AppResources.Culture = CultureInfo.InvariantCulture;
			Assert.Equal ("Unable to connect to the server. Verify your network connection and retry.", AppResources.NoNetworkConnection);
		}
	}
}
