/*
 * Each public method picks the SKU type, "inapp" or "subs", and calls one of five private helpers.
 * Each helper calls a static Java method whose name comes from TelromexPlugin and returns its
 * string unchanged. Single-SKU overloads wrap the value in a one-element array so that the single
 * and array forms share one Java call. The static constructor loads the Java class before
 * InitEvent, so the receiver exists once any method has run.
 */
using UnityEngine;
using XLua;

/// <summary>
/// Static bridge to the Java billing class. First use also creates the TelromexPayEvent receiver
/// for billing callbacks.
/// </summary>
[LuaCallCSharp(GenFlag.No)]
public class TelromexPay
{
    /// <summary>
    /// These strings are Google Play Billing's SKU type values and are sent as the first argument
    /// of every helper call.
    /// </summary>
    private const string SKU_TYPE_INAPP = "inapp";
    private const string SKU_TYPE_SUBSCRIPTION = "subs";

    private static readonly AndroidJavaClass TelromexPayClass;

    static TelromexPay()
    {
        TelromexPayClass = new AndroidJavaClass(TelromexPlugin.AndroidTelromexPayClass());
        InitEvent();
    }

    /// <summary>
    /// Empty: calling it runs the static constructor, which loads the class and creates the
    /// receiver.
    /// </summary>
    public static void Init()
    {
    }

    public static bool IsReady()
    {
        return TelromexPayClass.CallStatic<bool>(TelromexPlugin.PayIsReadyMethod());
    }

    public static bool IsSubscriptionSupported()
    {
        return TelromexPayClass.CallStatic<bool>(TelromexPlugin.PayIsSubscriptionSupportedMethod());
    }

    public static string QueryInAppPurchases()
    {
        return QueryPurchases(SKU_TYPE_INAPP);
    }

    public static string QuerySubscriptionPurchases()
    {
        return QueryPurchases(SKU_TYPE_SUBSCRIPTION);
    }

    public static string QueryInAppPurchasesHistory()
    {
        return QueryPurchasesHistory(SKU_TYPE_INAPP);
    }

    public static string QuerySubscriptionPurchasesHistory()
    {
        return QueryPurchasesHistory(SKU_TYPE_SUBSCRIPTION);
    }

    public static string QueryInAppSkuDetails(string sku)
    {
        // The one-element array lets QuerySkuDetails use the same Java signature as the array
        // overload.
        return QuerySkuDetails(SKU_TYPE_INAPP, new[] {sku});
    }

    public static string QueryInAppSkuDetails(string[] skus)
    {
        return QuerySkuDetails(SKU_TYPE_INAPP, skus);
    }

    public static string QuerySubscriptionSkuDetails(string sku)
    {
        return QuerySkuDetails(SKU_TYPE_SUBSCRIPTION, new[] {sku});
    }

    public static string QuerySubscriptionSkuDetails(string[] skus)
    {
        return QuerySkuDetails(SKU_TYPE_SUBSCRIPTION, skus);
    }

    public static string StartInAppBilling(string sku)
    {
        return StartBilling(SKU_TYPE_INAPP, sku);
    }

    public static string StartSubscriptionBilling(string sku)
    {
        return StartBilling(SKU_TYPE_SUBSCRIPTION, sku);
    }

    public static string ConsumeInApp(string sku, string purchaseToken)
    {
        return Consume(SKU_TYPE_INAPP, sku, purchaseToken);
    }

    public static string ConsumeSubscription(string sku, string purchaseToken)
    {
        return Consume(SKU_TYPE_SUBSCRIPTION, sku, purchaseToken);
    }

    private static string QueryPurchases(string skuType)
    {
        return TelromexPayClass.CallStatic<string>(TelromexPlugin.PayQueryPurchasesMethod(), skuType);
    }

    private static string QueryPurchasesHistory(string skuType)
    {
        return TelromexPayClass.CallStatic<string>(TelromexPlugin.PayQueryPurchasesHistoryMethod(), skuType);
    }

    private static string QuerySkuDetails(string skuType, string[] skus)
    {
        // Unity converts the C# string array to a Java String[] for the call.
        return TelromexPayClass.CallStatic<string>(TelromexPlugin.PayQuerySkuDetailsMethod(), skuType, skus);
    }

    private static string StartBilling(string skuType, string sku)
    {
        return TelromexPayClass.CallStatic<string>(TelromexPlugin.PayStartBillingMethod(), skuType, sku);
    }

    private static string Consume(string skuType, string sku, string purchaseToken)
    {
        // The SKU type is passed even for consumption, so Java gets the same three-part identity
        // that payment events carry.
        return TelromexPayClass.CallStatic<string>(TelromexPlugin.PayConsumeMethod(), skuType, sku, purchaseToken);
    }

    protected static void InitEvent()
    {
        Debug.Log("TelromexPay.InitEvent");
        var type = typeof(TelromexPayEvent);
        var instance = new GameObject("TelromexPay", type).GetComponent<TelromexPayEvent>();
        Debug.Log("TelromexPay.InitEvent:" + instance);
        // Awake runs during the add, so a different Instance means an earlier receiver kept the
        // role and this one destroyed itself.
        if (TelromexPayEvent.Instance != instance)
        {
            Debug.LogWarning("It looks like you have the " + type.Name + " on a GameObject in your scene. Please remove the script from your scene.");
        }
    }
}
