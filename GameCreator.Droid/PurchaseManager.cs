/*
 * Buys a configured product through the in-app billing service. Begin connects, and once connected
 * it queries the inventory of every configured AppStoreId and raises ProductsLoaded. The caller
 * answers that event by calling Purchase. Purchase finds the store product. If the product is
 * already owned, it raises PurchaseCompleted. Otherwise it subscribes to the billing handler's
 * events and starts the buy flow. The activity result comes back through Process/End, which hands
 * it to the billing handler and disconnects. A successful purchase posts a validation redirect to
 * the server, then raises OnResult and PurchaseCompleted.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Xamarin.InAppBilling;

using Renvitix.Core.Mobile;

namespace GameCreator.Droid
{
	public delegate void ProductsLoaded();
	public delegate void PurchaseCompleted();
	public delegate void OnResult();

	public partial class PurchaseManager : IActivityHandler
	{
		/// <summary>
		/// Replaced by every Begin call. Reset disconnects the previous connection.
		/// </summary>
		InAppBillingServiceConnection _serviceConnection;

		public event ProductsLoaded ProductsLoaded;
		public event PurchaseCompleted PurchaseCompleted;
		/// <summary>
		/// Filled by GetInventory. It is null until the first inventory query completes, and
		/// Purchase(AppProduct) searches it.
		/// </summary>
		IList<Product> _products;

		public void Reset()
		{
			// Assigning null inside the class removes every subscriber, not just the most recent
			// one.
			this.ProductsLoaded = null;
			this.PurchaseCompleted = null;
			if(_serviceConnection != null && _serviceConnection.Connected){
				_serviceConnection.Disconnect ();
			}
		}

		public event OnResult OnResult;

		public void Begin (Android.App.Activity activity)
		{
			_serviceConnection = new InAppBillingServiceConnection (activity, "YOUR_GOOGLE_PLAY_LICENSE_PUBLIC_KEY");
			// Handlers are attached before Connect, so the connected callback is not missed.
			_serviceConnection.OnConnected += () => {
				// Load inventory or available products
				GetInventory ();

				LoadPurchasedItems ();
			};

			_serviceConnection.OnInAppBillingError += (error, message) =>{
			};

			_serviceConnection.Connect ();
		}

		private async System.Threading.Tasks.Task GetInventory()
		{
			// Queries only the AppStoreIds from the settings' product list.
			_products = await _serviceConnection.BillingHandler.QueryInventoryAsync (
				MobileHelper.Settings.Products.Select (p => p.AppStoreId).ToList (), ItemType.InAppPurchase);

			if (ProductsLoaded != null)
				ProductsLoaded ();
		}

		private void LoadPurchasedItems()
		{
			_serviceConnection.BillingHandler.GetPurchases (ItemType.InAppPurchase);
		}

		public void Purchase(string id)
		{
			// Unlike the intercept lookup, this overload matches only AppStoreId or RenvitixId and
			// ignores IdNum.
			var product = 
				(from p in MobileHelper.Settings.Products 
					where p.AppStoreId == id || p.RenvitixId == id 
					select p).FirstOrDefault();

			if(product != null)
				Purchase (product);
		}

		public void Purchase(AppProduct product)
		{
			// Find the selected product based on the product's store id
			var _selectedProduct = 
				(from p in _products 
					where p.ProductId == product.AppStoreId 
				select p).FirstOrDefault();

			// An existing purchase of the same product skips buying and signals completion
			// directly.
			var purchase =
				(from p in _serviceConnection.BillingHandler.GetPurchases (_selectedProduct.Type)
					where p.ProductId == _selectedProduct.ProductId
					select p).FirstOrDefault ();

			if (purchase == null) {
				// Handlers are subscribed before BuyProduct, so the outcome of the buy flow
				// reaches them.
				_serviceConnection.BillingHandler.OnProductPurchased += BillingHandler_OnProductPurchased;
				_serviceConnection.BillingHandler.OnProductPurchasedError += BillingHandler_OnProductPurchasedError;

				_serviceConnection.BillingHandler.OnPurchaseConsumed += BillingHandler_OnPurchaseConsumed;
				_serviceConnection.BillingHandler.OnPurchaseConsumedError += BillingHandler_OnPurchaseConsumedError;
				_serviceConnection.BillingHandler.OnUserCanceled += BillingHandler_OnUserCanceled;
				_serviceConnection.BillingHandler.BuyProductError += BillingHandler_BuyProductError;
				_serviceConnection.BillingHandler.BuyProduct (_selectedProduct);
			} else {
				if(PurchaseCompleted != null)
					PurchaseCompleted();
			}
		}

		void BillingHandler_BuyProductError (int responseCode, string sku)
		{
		}

		private void BillingHandler_OnUserCanceled ()
		{
			if (OnResult != null)
				OnResult ();
		}

		private void BillingHandler_OnProductPurchasedError (int responseCode, string sku)
		{
			if (OnResult != null)
				OnResult ();
		}

		private void BillingHandler_OnPurchaseConsumed (string token)
		{
			if (OnResult != null)
				OnResult ();
		}

		private void BillingHandler_OnPurchaseConsumedError (int responseCode, string token)
		{
			if (OnResult != null)
				OnResult ();
		}

		void BillingHandler_OnProductPurchased (int response, Xamarin.InAppBilling.Purchase purchase, string purchaseData, string purchaseSignature)
		{
			// Maps the store product id back to its RenvitixId, which replaces {productId} in the
			// validation URL.
			var productId = (from p in MobileHelper.Settings.Products 
				where p.AppStoreId == purchase.ProductId 
				select p.RenvitixId).FirstOrDefault();

			var uri = MobileHelper.Settings.EntrypointAuthIW;
			// For example, "validate/{productId}" with RenvitixId 42 becomes
			// "validate/42?subscriptionId=…&token=…&packageName=…". The separator is '&' when a
			// query string already exists.
			var validateUri = MobileHelper.Settings.EntrypointValdidatePurchase.OriginalString.Replace("{productId}", productId);

			if (validateUri.Contains ("?"))
				validateUri += "&";
			else
				validateUri += "?";

			validateUri += "subscriptionId=" + purchase.OrderId; 
			validateUri += "&token=" + purchase.PurchaseToken;
			validateUri += "&packageName=" + purchase.PackageName;

			// The form asks EntrypointAuthIW to redirect to the validation URL, with skip set to
			// true.
			var postData = new NameValueCollection ();
			postData.Add ("redirectUri", validateUri);
			postData.Add ("skip", "true");

			var webRequest = (HttpWebRequest) WebRequest.Create (uri);
			webRequest.AllowAutoRedirect = true;

			// Produces "redirectUri=<escaped URL>&skip=true". Escaped values are ASCII, so ASCII
			// encoding keeps every byte.
			var formBody = string.Join ("&", postData.AllKeys.Select (key => key + "=" + Uri.EscapeDataString (postData [key] ?? string.Empty)));
			var bytes = new ASCIIEncoding ().GetBytes (formBody);
			webRequest.ContentType = "application/x-www-form-urlencoded";
			webRequest.ContentLength = bytes.Length;
			webRequest.Method = "POST";

			// The POST runs synchronously. The response body is read and discarded before the
			// result events fire.
			var stream = webRequest.GetRequestStream ();
			stream.Write (bytes, 0, bytes.Length);
			stream.Flush ();
			stream.Close ();

			var webResponse = webRequest.GetResponse ();
			var reader = new System.IO.StreamReader (webResponse.GetResponseStream ());
			reader.ReadToEnd ();

			if (OnResult != null)
				OnResult ();

			if(PurchaseCompleted != null)
				PurchaseCompleted();
		}

		public void End (int requestCode, Android.App.Result resultCode, Android.Content.Intent data)
		{
			// Passing the result to the billing handler raises its purchase events. The connection
			// closes afterwards.
			_serviceConnection.BillingHandler.HandleActivityResult (requestCode, resultCode, data);
			_serviceConnection.Disconnect ();
		}

		public void Process (int requestCode, Android.App.Result resultCode, Android.Content.Intent data)
		{
			// Called from MainActivity.OnActivityResult when this manager is the active handler.
			End (requestCode, resultCode, data);
		}
	}
}
