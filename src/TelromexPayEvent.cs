/*
 * A persistent receiver turns Java billing callbacks into static C# events. Each handler parses
 * its JSON into Event or a subclass, logs the raw text and raises its event with the payload's
 * sessionId and the parsed object. Payloads that carry lists, purchases or SKU details, are parsed
 * with LitJson, and the flat ones with JsonUtility. Awake keeps only the first instance across
 * scene loads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class TelromexPayEvent : MonoBehaviour
{
    /// <summary>
    /// Every event passes the session id taken from the payload, so subscribers can tell sessions
    /// apart.
    /// </summary>
    public static event Action<string, PurchaseEvent> OnPurchasesUpdatedEvent;
    public static event Action<string, Event> OnBillingSetupFinishedEvent;
    public static event Action<string, Event> OnBillingServiceDisconnectedEvent;
    public static event Action<string, PurchaseEvent> OnQueryPurchasesEvent;
    public static event Action<string, Event> OnQuerySkuDetailsFailEvent;
    public static event Action<string, SkuDetailEvent> OnQuerySkuDetailsEvent;
    public static event Action<string, Event> OnBillingFailEvent;
    public static event Action<string, Event> OnBillingLaunchEvent;
    public static event Action<string, Event> OnConsumeFailEvent;
    public static event Action<string, Event> OnConsumeEvent;

    [Serializable]
    public class Event
    {
        public string sessionId;
        public int responseCode;
        public string skuType;
        public string sku;
        public string[] skus;
        public string purchaseToken;
    }

    [Serializable]
    public class Token
    {
        public string purchaseToken;
    }

    [Serializable]
    public class Purchase
    {
        public string orderId;
        public string packageName;
        public string productId;
        public long purchaseTime;
        public int purchaseState;
        public string developerPayload;
        public string token;
        public string purchaseToken;
    }

    [Serializable]
    public class SkuDetail
    {
        public string type;
        public string productId;
        public string price;
        /// <summary>
        /// Micros are the price times one million, so 1.99 is 1,990,000; an int holds up to
        /// 2,147,483,647, about 2147 currency units.
        /// </summary>
        public int price_amount_micros;
        public string price_currency_code;
        public string title;
        public string description;
    }

    [Serializable]
    public class PurchaseEvent : Event
    {
        public List<Purchase> purchases;
    }

    [Serializable]
    public class SkuDetailEvent : Event
    {
        public List<SkuDetail> skuDetails;
    }

    /// <summary>
    /// Set by the first instance to wake. InitEvent in TelromexPay compares against it to detect a
    /// receiver placed in the scene.
    /// </summary>
    public static TelromexPayEvent Instance { get; private set; }

    public void OnPurchasesUpdated(string json)
    {
        // LitJson fills the nested list of purchases, and keys are matched to public field names.
        var param = LitJson.JsonMapper.ToObject<PurchaseEvent>(json);
        Debug.Log("TelromexPayEvent OnPurchasesUpdated:" + json);
        OnPurchasesUpdatedEvent?.Invoke(param.sessionId, param);
    }

    public void OnBillingSetupFinished(string json)
    {
        // The flat Event has no list, so JsonUtility is enough here.
        var param = JsonUtility.FromJson<Event>(json);
        Debug.Log("TelromexPayEvent OnBillingSetupFinished:" + json);
        OnBillingSetupFinishedEvent?.Invoke(param.sessionId, param);
    }

    public void OnBillingServiceDisconnected(string json)
    {
        var param = JsonUtility.FromJson<Event>(json);
        Debug.Log("TelromexPayEvent OnBillingServiceDisconnected:" + json);
        OnBillingServiceDisconnectedEvent?.Invoke(param.sessionId, param);
    }

    public void OnQueryPurchases(string json)
    {
        var param = LitJson.JsonMapper.ToObject<PurchaseEvent>(json);
        Debug.Log("TelromexPayEvent OnQueryPurchases:" + json);
        OnQueryPurchasesEvent?.Invoke(param.sessionId, param);
    }

    public void OnQuerySkuDetailsFail(string json)
    {
        var param = JsonUtility.FromJson<Event>(json);
        Debug.Log("TelromexPayEvent OnQuerySkuDetailsFail:" + json);
        OnQuerySkuDetailsFailEvent?.Invoke(param.sessionId, param);
    }

    public void OnQuerySkuDetails(string json)
    {
        // LitJson fills the list of SKU details, so the snake_case price fields must match the
        // JSON keys exactly.
        var param = LitJson.JsonMapper.ToObject<SkuDetailEvent>(json);
        Debug.Log("TelromexPayEvent OnQuerySkuDetails:" + json);
        OnQuerySkuDetailsEvent?.Invoke(param.sessionId, param);
    }

    public void OnBillingFail(string json)
    {
        var param = JsonUtility.FromJson<Event>(json);
        Debug.Log("TelromexPayEvent OnBillingFail:" + json);
        OnBillingFailEvent?.Invoke(param.sessionId, param);
    }

    public void OnBillingLaunch(string json)
    {
        var param = JsonUtility.FromJson<Event>(json);
        Debug.Log("TelromexPayEvent OnBillingLaunch:" + json);
        OnBillingLaunchEvent?.Invoke(param.sessionId, param);
    }

    public void OnConsumeFail(string json)
    {
        var param = JsonUtility.FromJson<Event>(json);
        Debug.Log("TelromexPayEvent OnConsumeFail:" + json);
        OnConsumeFailEvent?.Invoke(param.sessionId, param);
    }

    public void OnConsume(string json)
    {
        var param = JsonUtility.FromJson<Event>(json);
        Debug.Log("TelromexPayEvent OnConsume:" + json);
        OnConsumeEvent?.Invoke(param.sessionId, param);
    }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            Debug.Log("TelromexPayEvent.Awake:" + this);
        }
        else
        {
            // Destroy(this) removes only the duplicate component, and the earlier Instance stays
            // registered.
            Destroy(this);
        }
    }

    private void OnDestroy()
    {
        // Only the registered instance clears Instance, so the duplicate removed in Awake leaves
        // it untouched.
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
