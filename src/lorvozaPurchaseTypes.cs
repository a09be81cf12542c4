/*
 * Plain data holders for store products and purchases, plus notification classes that carry them.
 * The failure and success notifications each wrap one lorvozaPurchaseObject, the
 * product-information notification carries ids and a dictionary of product info, and the two
 * initialize notifications carry nothing.
 */
using System.Collections.Generic;
using UnityEngine;

public class lorvozaProductInfo
{
    public string productId;
    public string priceString;
    public string description;
    public string title;
    public string currency;
    /// <summary>
    /// price is the number, while priceString holds the text as formatted for display.
    /// </summary>
    public double price;
}

public class lorvozaPurchaseObject
{
    public int quantity;
    public bool canceled;
    /// <summary>
    /// canceled and success are separate flags, so a purchase can be marked as neither.
    /// </summary>
    public bool success;
    public string receipt;
    public lorvozaProductInfo productInfo;
    public string transactionId;
}

public class lorvozaNativeNotification
{
    public string Name;
    public AndroidJavaObject PlatformData;
}

/// <summary>
/// The empty abstract base lets one handler take any of the notifications below and tell them apart
/// by type.
/// </summary>
public abstract class lorvozaPurchaseNotification
{
}

public class lorvozaPurchaseInitializeSucceededNotification : lorvozaPurchaseNotification
{
}

public class lorvozaPurchaseInitializeFailedNotification : lorvozaPurchaseNotification
{
}

public class lorvozaPurchaseProductInformationNotification : lorvozaPurchaseNotification
{
    public string[] productIds;
    public Dictionary<string, lorvozaProductInfo> productInfo;

    public lorvozaPurchaseProductInformationNotification(string[] productIds, Dictionary<string, lorvozaProductInfo> productInfo)
    {
        this.productIds = productIds;
        this.productInfo = productInfo;
    }
}

public class lorvozaPurchaseFailedNotification : lorvozaPurchaseNotification
{
    public lorvozaPurchaseObject purchase;

    public lorvozaPurchaseFailedNotification(lorvozaPurchaseObject purchase)
    {
        this.purchase = purchase;
    }
}

public class lorvozaPurchaseSucceededNotification : lorvozaPurchaseNotification
{
    public lorvozaPurchaseObject purchase;

    public lorvozaPurchaseSucceededNotification(lorvozaPurchaseObject purchase)
    {
        this.purchase = purchase;
    }
}
