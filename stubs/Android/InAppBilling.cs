// Stand-in for the Google Play billing service (Xamarin.InAppBilling): the members the app calls. It
// answers unpaid: the store's purchase screen charges nothing unless a test itself calls ApprovePayments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Xamarin.InAppBilling
{
	public static class ItemType
	{
		public const string InAppPurchase = "inapp";
		public const string Subscription = "subs";
	}

	public class Product
	{
		public string ProductId { get; set; }
		public string Type { get; set; }
	}

	public class Purchase
	{
		public string ProductId { get; set; }
		public string OrderId { get; set; }
		public string PurchaseToken { get; set; }
		public string PackageName { get; set; }
	}

	public class InAppBillingServiceConnection
	{
		readonly Activity activity;
		public InAppBillingServiceConnection (Activity activity, string publicKey) { this.activity = activity; }
		public bool Connected { get; private set; }
		public InAppBillingHandler BillingHandler { get; private set; }
		public event Action OnConnected;
		public event Action<int, string> OnInAppBillingError { add { } remove { } } // the stand-in's service never fails

		public void Connect ()
		{
			// Connects at once and raises OnConnected before returning, where the real connection
			// binds to the billing service and reports later.
			BillingHandler = new InAppBillingHandler (activity);
			Connected = true;
			OnConnected?.Invoke ();
		}

		public void Disconnect () => Connected = false;
	}

	public class InAppBillingHandler
	{
		const int PurchaseRequestCode = 1001;
		const int ResultError = 6, ResultItemAlreadyOwned = 7;
		static bool approved;
		static readonly List<(string Type, Purchase Purchase)> purchases = new List<(string, Purchase)> (); // the user's, across connections
		readonly Activity activity;
		Product buying;

		internal InAppBillingHandler (Activity activity) { this.activity = activity; }

		// For tests alone: the store takes the payment on the purchase screen's Ok.
		public static void ApprovePayments (bool approve) => approved = approve;

		public event Action<int, Purchase, string, string> OnProductPurchased;
		public event Action<int, string> OnProductPurchasedError;
		public event Action<string> OnPurchaseConsumed { add { } remove { } } // nothing here consumes a purchase
		public event Action<int, string> OnPurchaseConsumedError { add { } remove { } }
		public event Action OnUserCanceled;
		public event Action<int, string> BuyProductError;

		public Task<IList<Product>> QueryInventoryAsync (IList<string> skuList, string itemType) =>
			Task.FromResult<IList<Product>> (skuList.Select (sku => new Product { ProductId = sku, Type = itemType }).ToList ());

		public IList<Purchase> GetPurchases (string itemType) => purchases.Where (p => p.Type == itemType).Select (p => p.Purchase).ToList ();

		// Opens the store's purchase screen for a result.
		public void BuyProduct (Product product)
		{
			if (GetPurchases (product.Type).Any (p => p.ProductId == product.ProductId)) {
				BuyProductError?.Invoke (ResultItemAlreadyOwned, product.ProductId);
				return;
			}
			buying = product;
			activity.StartActivityForResult (new Intent ("com.android.vending.billing.PURCHASE").PutExtra ("sku", product.ProductId), PurchaseRequestCode);
		}

		public bool HandleActivityResult (int requestCode, Result resultCode, Intent data)
		{
			if (requestCode != PurchaseRequestCode || buying == null)
				return false;
			var product = buying;
			buying = null;
			if (resultCode != Result.Ok)
				OnUserCanceled?.Invoke ();
			else if (!approved) {
				Android.Util.Log.Warn ("InAppBilling", "payment refused, nothing bought: " + product.ProductId);
				OnProductPurchasedError?.Invoke (ResultError, product.ProductId);
			} else {
				var purchase = new Purchase {
					ProductId = product.ProductId,
					OrderId = "GPA." + Guid.NewGuid ().ToString ("N"),
					PurchaseToken = Guid.NewGuid ().ToString ("N"),
					PackageName = activity.PackageName
				};
				purchases.Add ((product.Type, purchase));
				OnProductPurchased?.Invoke (0, purchase, null, null);
			}
			return true;
		}
	}
}
