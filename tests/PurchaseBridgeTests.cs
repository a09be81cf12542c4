/*
 * Tests for a purchase bridge: it is started once, in the static constructor, and each test gets a
 * catalogue that is rebuilt for it. The constructor adds two products and resumes the service, and
 * Dispose resets the store and destroys the listener object. Notifications queued by bridge calls
 * reach registered handlers only when Frame runs an engine frame, so each test calls Frame before
 * it asserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using com.dalrivel.bfglib;
using com.dalrivel.bfglib.bfgpurchase;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Store = com.dalrivel.bfglib.bfgpurchase.lorvozaPurchase;

// lorvozaPurchase starts once per process: the start is played here, before the first test of the class.
public class PurchaseBridgeTests : IDisposable
{
    /// <summary>
    /// Fields are in the same order that Fields returns, so one Assert.Equal compares a whole
    /// product.
    /// </summary>
    static readonly string[] Gem = { "gem", "$4.99", "Gems", "A bag of gems", "USD" };
    static readonly bool CanBeforeStart;
    /// <summary>
    /// Slot 0 holds the count taken right after startService and slot 1 the running count. The
    /// expected {0, 1} shows the initialize notification waits for the next frame.
    /// </summary>
    static readonly int[] Inits = new int[2];

    static PurchaseBridgeTests()
    {
        // Read before startService, so it records whether a purchase could start with no service
        // running.
        CanBeforeStart = lorvozaPurchase.canStartPurchase("gem");
        lorvozaPurchase.registerNotificationHandler<lorvozaPurchaseInitializeSucceededNotification>(n => Inits[1]++);
        lorvozaPurchase.startService(new[] { "gem" });
        Inits[0] = Inits[1];
        Frame();
    }

    public PurchaseBridgeTests()
    {
        Store.sharedInstance().AddProduct(Gem[0], Gem[1], Gem[2], Gem[3], Gem[4]);
        Store.sharedInstance().AddProduct("coin", "¥480", "Coins", "A coin", "JPY");
        lorvozaPurchase.resumeService();
    }

    public void Dispose()
    {
        Store.Reset();
        Object.Destroy(GameObject.Find("BFPluginListener"));
    }

    static void Frame()
    {
        // Instance is read first because Dispose destroys the listener's object after every test.
        _ = BFPluginListener.Instance;
        Engine.RunFrame();
    }

    static string[] Fields(lorvozaProductInfo i) => new[] { i.productId, i.priceString, i.title, i.description, i.currency };

    [Fact]
    public void StartServiceBringsInitializeOnTheNextFrame()
    {
        Assert.False(CanBeforeStart);
        Assert.Equal(new[] { 0, 1 }, Inits);
        Assert.True(lorvozaPurchase.canStartPurchase("gem"));
    }

    [Fact]
    public void ProductInformationArrivesAndEmptyListIsIgnored()
    {
        int infos = 0;
        lorvozaPurchase.registerNotificationHandler<lorvozaPurchaseProductInformationNotification>(n => infos++);
        lorvozaPurchase.acquireProductInformationForProducts(new[] { "gem" });
        Frame();
        // An empty id list posts nothing, so the count stays at 1.
        lorvozaPurchase.acquireProductInformationForProducts(new string[0]);
        Frame();
        Assert.Equal(1, infos);
    }

    [Fact]
    public void ProductInformationReadsCatalogue()
    {
        var gem = lorvozaPurchase.productInformation("gem");
        var coin = lorvozaPurchase.productInformation("coin");
        var none = lorvozaPurchase.productInformation("none");
        Assert.Equal(Gem, Fields(gem));
        // Dropping the leading "$" from "$4.99" gives 4.99, which the numeric price must equal.
        Assert.Equal(double.Parse(Gem[1].Substring(1), System.Globalization.CultureInfo.InvariantCulture), gem.price);
        Assert.Equal("¥480", coin.priceString);
        // An unknown id gives a product whose five fields are all null.
        Assert.Equal(new string[5], Fields(none));
        // The yen product keeps its price string, but its numeric price is expected to be 0.0.
        Assert.Equal(new[] { 0.0, 0.0 }, new[] { coin.price, none.price });
    }

    [Fact]
    public void UnpaidPurchaseFailsCanceled()
    {
        lorvozaPurchaseObject failed = null;
        lorvozaPurchase.registerNotificationHandler<lorvozaPurchaseFailedNotification>(n => failed = n.purchase);
        // Without MarkPaid, the purchase fails as canceled and leaves nothing outstanding.
        lorvozaPurchase.startPurchase("gem", "{}");
        Frame();
        Assert.True(failed.canceled && !failed.success && failed.quantity == 1);
        Assert.Equal(Gem, Fields(failed.productInfo));
        Assert.Empty(lorvozaPurchase.getOutstandingPurchases());
    }

    [Fact]
    public void PaidPurchaseSucceedsAndIsConsumed()
    {
        lorvozaPurchaseObject bought = null;
        lorvozaPurchase.registerNotificationHandler<lorvozaPurchaseSucceededNotification>(n => bought = n.purchase);
        Store.sharedInstance().MarkPaid("gem");
        // The "game" value is itself a JSON string, and its inner pid "T-42" is expected as the
        // transaction id.
        lorvozaPurchase.startPurchase("gem", @"{""game"":""{\""pid\"":\""T-42\""}""}");
        Frame();
        // The receipt must equal the token of the first purchase in the store's volatile
        // inventory.
        string token = ((Purchase)Store.sharedInstance().getVolatileInventory().getAllPurchases().get(0)).getToken();
        // The succeeded notification and the outstanding list must carry the same purchase data.
        foreach (var p in new[] { bought, lorvozaPurchase.getOutstandingPurchases().Single() })
        {
            Assert.True(p.success && !p.canceled && p.quantity == 1);
            Assert.Equal(new[] { token, "T-42" }, new[] { p.receipt, p.transactionId });
            Assert.Equal(Gem, Fields(p.productInfo));
        }
        // Finishing the purchase removes it from the outstanding list.
        lorvozaPurchase.finishPurchase("gem");
        Assert.Empty(lorvozaPurchase.getOutstandingPurchases());
    }

    [Fact]
    public void ServiceCallsReachTheLibrary()
    {
        var states = new List<string>();
        foreach (Action call in new Action[] { lorvozaPurchase.stopService, lorvozaPurchase.resumeService, lorvozaPurchase.cleanupService })
        {
            call();
            states.Add(Store.sharedInstance().ServiceState);
        }
        Assert.Equal(new[] { "Stopped", "Resumed", "CleanedUp" }, states);
    }

    // The phone posts a name the game never registered; the throw surfaces in the engine's log of that frame.
    [Fact]
    public void UnregisteredNotificationNameThrows()
    {
        // The handler type is nested and non-public, so it is created through reflection.
        var handler = (AndroidJavaProxy)Activator.CreateInstance(typeof(lorvozaPurchase).GetNestedType("PurchaseNotificationHandler", BindingFlags.NonPublic), true);
        handler.Invoke("handleNotification", new object[] { new NSNotification("NOTIFICATION_OTHER", null) });
        var log = new StringWriter();
        var stderr = Console.Error;
        // Standard error is redirected so the frame's exception log can be read, and the finally
        // block restores it.
        Console.SetError(log);
        try
        {
            Frame();
        }
        finally
        {
            Console.SetError(stderr);
        }
        Assert.Contains("InvalidOperationException: Unknown notification name: NOTIFICATION_OTHER", log.ToString());
    }
}
