/*
 * Drives in-app billing through a shared Java purchase object. C# calls are forwarded to it,
 * mostly on the Android UI thread, and its results come back as named native notifications. The
 * static constructor fills a table mapping notification names to factories, and startService binds
 * the Java objects and subscribes one observer per registered name. Each incoming notification is
 * moved to the Unity thread, turned into a typed notification by its factory, and passed to the
 * handler registered for that exact type. startService must run first: before it, UI-thread calls
 * are dropped and queries return false or empty defaults.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using MiniJSON;
using System.Text.RegularExpressions;

public class lorvozaPurchase {

    private const string NOTIFICATION_BILLING_INITIALIZE_SUCCEEDED = "NOTIFICATION_BILLING_INITIALIZE_SUCCEEDED";
    private const string NOTIFICATION_BILLING_INITIALIZE_FAILED = "NOTIFICATION_BILLING_INITIALIZE_FAILED";
    private const string NOTIFICATION_PURCHASE_FAILED = "NOTIFICATION_PURCHASE_FAILED";
    private const string NOTIFICATION_PURCHASE_SUCCEEDED = "NOTIFICATION_PURCHASE_SUCCEEDED";
    private const string NOTIFICATION_PURCHASE_SUCCEEDED_WITH_RECEIPT = "NOTIFICATION_PURCHASE_SUCCEEDED_WITH_RECEIPT";
    private const string NOTIFICATION_PURCHASE_PRODUCTINFORMATION = "NOTIFICATION_PURCHASE_PRODUCTINFORMATION";

#region AndroidDefines
    /// <summary>
    /// Null until startService runs; runOnUiThread and the Platform_ queries test _activity or _jo
    /// to detect that.
    /// </summary>
    private static AndroidJavaClass _unityPlayer = null;
    private static AndroidJavaClass _jc = null;
    private static AndroidJavaObject _jo = null;
    private static AndroidJavaObject _activity = null;
#endregion

    /// <summary>
    /// Keyed by the notification's exact runtime type, so a handler registered for a base class
    /// does not see subclasses. Registering again for the same type replaces the old handler.
    /// </summary>
    private static Dictionary<Type, Action<lorvozaPurchaseNotification>> _notificationHandlers;
    private static Dictionary<string, Func<lorvozaNativeNotification, lorvozaPurchaseNotification>> _notificationFactories;

    static lorvozaPurchase() {
        _notificationHandlers = new Dictionary<Type, Action<lorvozaPurchaseNotification>>();
        _notificationFactories = new Dictionary<string, Func<lorvozaNativeNotification, lorvozaPurchaseNotification>>();
        Platform_RegisterFactories();
    }

    /// <summary>
    /// The cast holds because the key is typeof(T) and runNotificationHandler looks up by the
    /// notification's own runtime type.
    /// </summary>
    public static void registerNotificationHandler<T>(Action<T> handler) where T : lorvozaPurchaseNotification {
        _notificationHandlers[typeof(T)] = delegate(lorvozaPurchaseNotification notif) {
            handler((T)notif);
        };
    }

    public static void acquireProductInformationForProducts(string[] productIds) {
        // An empty array makes no bridge call; a null array throws here on Length.
        if (productIds.Length == 0) { return; }
        Platform_acquireProductInformationForProducts(productIds);
    }

    [Obsolete("Use canStartPurchase(string productId) instead")]
    public static bool canStartPurchase() {
        bool canStart = false;
        Platform_canStartPurchase(ref canStart);
        return canStart;
    }

    public static bool canStartPurchase(string productId) {
        bool canStart = false;
        Platform_canStartPurchaseForProduct(productId, ref canStart);
        return canStart;
    }

    public static void finishPurchase(string productId) {
        Platform_finishPurchase(productId);
    }

    public static Dictionary<string, lorvozaProductInfo> productInformation() {
        Dictionary<string, lorvozaProductInfo> results = null;
        return results != null ? results : new Dictionary<string, lorvozaProductInfo>();
    }

    /// <summary>
    /// Never returns null: a missing service or a failed lookup yields an empty lorvozaProductInfo.
    /// </summary>
    public static lorvozaProductInfo productInformation(string productId) {
        lorvozaProductInfo result = null;
        Platform_productInformation(productId, ref result);
        return result;
    }

    public static bool purchaseActivityInProgress() {
		return false;
    }

    /// <summary>
    /// Both a missing service and a failed Java query give an empty array rather than null.
    /// </summary>
    public static lorvozaPurchaseObject[] getOutstandingPurchases() {
        lorvozaPurchaseObject[] results = null;
        Platform_getOutstandingPurchases(ref results);
        return results != null ? results : new lorvozaPurchaseObject[]{};
    }

    public static void startPurchase(string productId, string payload) {
        Platform_startPurchase(productId, payload);
    }

#region methods
    public static void startService(string[] productIds) {
        Platform_startService(productIds);
    }

    public static void stopService() {
        Platform_stopService();
    }

    public static void resumeService() {
        Platform_resumeService();
    }

    public static void cleanupService() {
        Platform_cleanupService();
    }
#endregion

    private static void registerFactory(string notificationName, Func<lorvozaNativeNotification, lorvozaPurchaseNotification> factory) {
        if (string.IsNullOrEmpty(notificationName)) {
            throw new ArgumentNullException("notificationName");
        } else if (factory == null) {
            throw new ArgumentNullException("factory");
        }

        _notificationFactories[notificationName] = factory;
    }

    /// <summary>
    /// A name with no factory throws InvalidOperationException. The observers are subscribed only
    /// for names taken from this same table.
    /// </summary>
    private static void translateNotificationAndRunHandler(lorvozaNativeNotification nativeNotif) {
        Func<lorvozaNativeNotification, lorvozaPurchaseNotification> factory;
        if (!_notificationFactories.TryGetValue(nativeNotif.Name, out factory)) {
            throw new InvalidOperationException("Unknown notification name: " + nativeNotif.Name);
        }

        runNotificationHandler(factory(nativeNotif));
    }

    private static void runNotificationHandler(lorvozaPurchaseNotification notif) {
        if (notif == null) {
            throw new ArgumentNullException("notif");
        }

        Action<lorvozaPurchaseNotification> handler;
        // Notifications whose type has no registered handler are dropped without error.
        if (_notificationHandlers.TryGetValue(notif.GetType(), out handler)) {
            handler(notif);
        }
    }

#region AndroidImpl
    private static void Platform_canStartPurchase(ref bool canStart) {
        canStart = _jo != null ? _jo.Call<bool>("canStartPurchase") : false;
    }

    private static void Platform_canStartPurchaseForProduct(string productId, ref bool canStart) {
        canStart = _jo != null ? _jo.Call<bool>("canStartPurchase", productId) : false;
    }

    private static void Platform_finishPurchase(string productId) {
        runOnUiThread(() => {_jo.Call("consumePurchase", productId); });
    }

    private static void Platform_startService(string[] productIds) {
        // Only the first call does anything; later calls return at once because _activity is
        // already set.
        if(_activity != null) { return; }
        _unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        _activity    = _unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");

        _jc = new AndroidJavaClass("com.dalrivel.bfglib.bfgpurchase.lorvozaPurchase");
        _jo = _jc.CallStatic<AndroidJavaObject>("sharedInstance");

        runOnUiThread(() => {
            AndroidJavaClass notifCenterClass = new AndroidJavaClass("com.dalrivel.bfglib.NSNotificationCenter");
            AndroidJavaObject notifCenter = notifCenterClass.CallStatic<AndroidJavaObject>("defaultCenter");
            AndroidJavaProxy handler = new PurchaseNotificationHandler();

            // One proxy is subscribed to every name in the factory table, so only names that have
            // a factory are delivered.
            foreach (KeyValuePair<string, Func<lorvozaNativeNotification, lorvozaPurchaseNotification>> pair in _notificationFactories) {
                notifCenter.Call("addObserver", handler, "handleNotification", pair.Key, null);
            }
            _jo.Call("setupService", _activity);
            _jo.Call<bool>("startUsingService");
            _jo.Call("resumeUsingService");
        });
    }

    private static void Platform_stopService() {
        runOnUiThread(() => {_jo.Call("stopUsingService");});
    }

    private static void Platform_resumeService() {
        runOnUiThread(() => {_jo.Call("resumeUsingService");});
    }

    private static void Platform_cleanupService() {
        runOnUiThread(() => {_jo.Call("cleanupService");});
    }

    private class PurchaseNotificationHandler : AndroidJavaProxy {
        public PurchaseNotificationHandler() : base("com.dalrivel.bfglib.NSNotificationHandler") {}

        /// <summary>
        /// Runs on a Java thread and reads only the name here. The factory that reads PlatformData
        /// runs later on the Unity thread through CallOnUnityThread.
        /// </summary>
        public void handleNotification(AndroidJavaObject notification)
        {
            lorvozaNativeNotification notif = new lorvozaNativeNotification() {
                Name = notification.Call<string>("getName"),
                PlatformData = notification
            };

            BFPluginListener.CallOnUnityThread(() => {
                translateNotificationAndRunHandler(notif);
            });
        }
    }

    /// <summary>
    /// Drops the action when startService has not run, so earlier stop, resume, cleanup, finish,
    /// acquire and start calls have no effect.
    /// </summary>
    private static void runOnUiThread(Action act) {
        if (_activity != null) {
            _activity.Call("runOnUiThread", new AndroidJavaRunnable(act));
        }
    }

    private static void Platform_RegisterFactories() {
        registerFactory(
            NOTIFICATION_BILLING_INITIALIZE_SUCCEEDED,
            delegate(lorvozaNativeNotification nativeNotif) {
                return new lorvozaPurchaseInitializeSucceededNotification();
            }
        );
        registerFactory(
            NOTIFICATION_BILLING_INITIALIZE_FAILED,
            delegate(lorvozaNativeNotification nativeNotif) {
                return new lorvozaPurchaseInitializeFailedNotification();
            }
        );
        registerFactory(
            NOTIFICATION_PURCHASE_PRODUCTINFORMATION,
            delegate(lorvozaNativeNotification nativeNotif) {
                return new lorvozaPurchaseProductInformationNotification(null, null);
            }
        );
        registerFactory(
            NOTIFICATION_PURCHASE_FAILED,
            delegate(lorvozaNativeNotification nativeNotif) {
                // The failed notification's object is the product id. A canceled
                // GooglePurchaseObject is built from that product's information.
                string productId = nativeNotif.PlatformData.Call<AndroidJavaObject>("getObject").Call<string>("toString");
                GooglePurchaseObject purchase = new GooglePurchaseObject(productInformation(productId));
                return new lorvozaPurchaseFailedNotification(purchase);
            }
        );
        registerFactory(
            NOTIFICATION_PURCHASE_SUCCEEDED_WITH_RECEIPT,
            delegate(lorvozaNativeNotification nativeNotif) {
                AndroidJavaObject jniPurchaseData = nativeNotif.PlatformData.Call<AndroidJavaObject>("getObject");
                GooglePurchaseObject purchase = new GooglePurchaseObject(jniPurchaseData);
                return new lorvozaPurchaseSucceededNotification(purchase);
            }
        );
    }

    private static void Platform_productInformation(string productId, ref lorvozaProductInfo productInfo)
    {
        if (_jo != null)
        {
            try {
                AndroidJavaObject jInfo = _jo.Call<AndroidJavaObject>("productInformation", productId);
                productInfo = new lorvozaProductInfo() {
                    productId = productId,
                    priceString = jInfo.Call<AndroidJavaObject>("get", "price").Call<string>("toString"),
                    description = jInfo.Call<AndroidJavaObject>("get", "description").Call<string>("toString"),
                    title = jInfo.Call<AndroidJavaObject>("get", "title").Call<string>("toString"),
                    currency = jInfo.Call<AndroidJavaObject>("get", "currency").Call<string>("toString")
                };

                // The first run of digits with a decimal point becomes the price: "$1.99" matches
                // "1.99", giving 1.99. With no point in the string the match is empty and
                // Double.Parse throws. The catch then keeps the text fields already set and leaves
                // price at its default.
                Match priceAndCurrency = Regex.Match(productInfo.priceString, @"\d*\.\d*");
                string priceValue = priceAndCurrency.Value;
                productInfo.price = Double.Parse(priceValue);
            } catch(Exception e) {
                Debug.Log("Exception caught when translating productInformation: "+e.Message);
            }
        }
        productInfo = productInfo != null ? productInfo : new lorvozaProductInfo();
    }

    private static void Platform_acquireProductInformationForProducts(string[] productIds)
    {
        runOnUiThread(delegate {
            int count = productIds.Length;
            // The integer argument selects the ArrayList constructor that sets initial capacity.
            AndroidJavaObject jList = new AndroidJavaObject("java.util.ArrayList", count);
            for (int i = 0; i < count; i++) {
                jList.Call<bool>("add", productIds[i]);
            }
            _jo.Call<bool>("acquireProductInformation",jList);
        });
    }

    private static void Platform_startPurchase(string productId, string payload)
    {
        // completePurchase is sent only when beginPurchase returns true; otherwise nothing more
        // happens here.
        runOnUiThread(delegate {
            //start checks:
            if(_jo.Call<bool>("beginPurchase", productId))
            {
                _jo.Call("completePurchase", productId, payload);
            };
        });
    }

    private static void Platform_getOutstandingPurchases(ref lorvozaPurchaseObject[] outstandingPurchases)
    {
        if (_jo != null) {
            try {
                AndroidJavaObject jMap = _jo.Call<AndroidJavaObject>("getVolatileInventory");
                AndroidJavaObject jArray = jMap.Call<AndroidJavaObject>("getAllPurchases");
                int count = jArray.Call<int>("size");
                outstandingPurchases = new lorvozaPurchaseObject[count];
                for (int i = 0; i < count; i++) {
                    outstandingPurchases[i] = new GooglePurchaseObject(jArray.Call<AndroidJavaObject>("get",i));
                }
            } catch {
                outstandingPurchases = null;
            }
        }
    }
#endregion
}

public class GooglePurchaseObject : lorvozaPurchaseObject
{
    /// <summary>
    /// Failure form: one unit, marked canceled, carrying the failed product's information.
    /// </summary>
    public GooglePurchaseObject(lorvozaProductInfo failedProductInfo) {
        quantity = 1;
        canceled = true;
        productInfo = failedProductInfo;
    }

    public GooglePurchaseObject(AndroidJavaObject purchaseData)
    {
        // The developer payload is JSON whose "game" field holds a second JSON document as a
        // string. The transaction id is that inner document's "pid" value.
        object payload = Json.Deserialize(purchaseData.Call<string>("getDeveloperPayload"));
        object game = Json.Deserialize(Json.GetValue<string>(payload, "game"));
        quantity = 1;
        success = true;
        receipt = purchaseData.Call<string>("getToken");
        // Product information is looked up through productInformation by the purchase's SKU, so it
        // is an empty object if that lookup fails.
        productInfo = lorvozaPurchase.productInformation(purchaseData.Call<string>("getSku"));
        transactionId = Json.GetValue<string>(game, "pid");
    }
}
