// Stand-in for the phone's billing library (lorvozaPurchase, NSNotificationCenter): nothing is paid unless a test says so.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace com.dalrivel.bfglib
{
    public class NSNotificationCenter
    {
        private static readonly NSNotificationCenter _default = new NSNotificationCenter();
        private readonly List<(string name, AndroidJavaProxy observer, string selector)> _observers =
            new List<(string, AndroidJavaProxy, string)>();

        public static NSNotificationCenter defaultCenter() => _default;

        public void addObserver(AndroidJavaProxy observer, string selector, string name, object obj) => _observers.Add((name, observer, selector));

        public void postNotification(string name, object obj)
        {
            foreach (var o in _observers.ToArray())
            {
                if (o.name == name)
                {
                    o.observer.Invoke(o.selector, new object[] { new NSNotification(name, obj) });
                }
            }
        }
    }

    public class NSNotification
    {
        private readonly string _name;
        private readonly object _object;

        public NSNotification(string name, object obj)
        {
            _name = name;
            _object = obj;
        }

        public string getName() => _name;
        public object getObject() => _object;
    }
}

namespace com.dalrivel.bfglib.bfgpurchase
{
    public class lorvozaPurchase
    {
        private static readonly lorvozaPurchase _shared = new lorvozaPurchase();
        private readonly Dictionary<string, java.util.HashMap> _catalogue = new Dictionary<string, java.util.HashMap>();
        private readonly HashSet<string> _paid = new HashSet<string>();
        private readonly Inventory _inventory = new Inventory();

        public static lorvozaPurchase sharedInstance() => _shared;

        // Stand-in only: the last service call that reached the library (null, SetUp, Started, Resumed, Stopped, CleanedUp).
        public string ServiceState { get; private set; }

        // Stand-in only: puts a product in the store's catalogue; price is the formatted string, e.g. "$4.99".
        public void AddProduct(string id, string price, string title, string description, string currency)
        {
            var map = new java.util.HashMap();
            map.put("price", price);
            map.put("title", title);
            map.put("description", description);
            map.put("currency", currency);
            _catalogue[id] = map;
        }

        // Stand-in only: the next purchase of this product is paid.
        public void MarkPaid(string productId) => _paid.Add(productId);

        // Stand-in only: forgets catalogue, payments, inventory and service state (observers stay).
        public static void Reset()
        {
            _shared._catalogue.Clear();
            _shared._paid.Clear();
            _shared._inventory.purchases.Clear();
            _shared.ServiceState = null;
        }

        public void setupService(object activity) => ServiceState = "SetUp";

        public bool startUsingService()
        {
            ServiceState = "Started";
            Post("NOTIFICATION_BILLING_INITIALIZE_SUCCEEDED", null);
            return true;
        }

        public void resumeUsingService() => ServiceState = "Resumed";
        public void stopUsingService() { ServiceState = "Stopped"; }
        public void cleanupService() => ServiceState = "CleanedUp";

        public bool canStartPurchase() => ServiceState == "Started" || ServiceState == "Resumed";
        public bool canStartPurchase(string productId) => canStartPurchase() && _catalogue.ContainsKey(productId);

        public java.util.HashMap productInformation(string productId)
        {
            java.util.HashMap map;
            return _catalogue.TryGetValue(productId, out map) ? map : null;
        }

        public bool acquireProductInformation(java.util.ArrayList ids)
        {
            Post("NOTIFICATION_PURCHASE_PRODUCTINFORMATION", ids);
            return true;
        }

        public bool beginPurchase(string productId) => canStartPurchase(productId);

        public void completePurchase(string productId, string payload)
        {
            if (!_paid.Remove(productId))
            {
                Post("NOTIFICATION_PURCHASE_FAILED", productId);
                return;
            }
            var purchase = new Purchase { sku = productId, token = "token-" + Guid.NewGuid().ToString("N"), payload = payload };
            _inventory.purchases.Add(purchase);
            Post("NOTIFICATION_PURCHASE_SUCCEEDED_WITH_RECEIPT", purchase);
        }

        public Inventory getVolatileInventory() => _inventory;

        public void consumePurchase(string productId) => _inventory.purchases.RemoveAll(p => p.sku == productId);

        private static void Post(string name, object obj) => NSNotificationCenter.defaultCenter().postNotification(name, obj);
    }

    public class Purchase
    {
        internal string sku, token, payload;

        public string getSku() => sku;
        public string getToken() => token;
        public string getDeveloperPayload() => payload;
    }

    public class Inventory
    {
        internal readonly List<Purchase> purchases = new List<Purchase>();

        public java.util.ArrayList getAllPurchases()
        {
            var list = new java.util.ArrayList();
            purchases.ForEach(p => list.add(p));
            return list;
        }
    }
}
