/*
 * A persistent receiver for received local notifications. Each payload is first passed to
 * TelromexNotification, then parsed and raised as the static event with its id, title, subtitle
 * and callback.
 */
using System;
using XLua;
using UnityEngine;

[LuaCallCSharp(GenFlag.No)]
public class TelromexNotificationEvent : MonoBehaviour
{
    public static event Action<int, string, string, string> OnLocalNotificationReceivedEvent;

    [Serializable]
    public class Param
    {
        /// <summary>
        /// JsonUtility matches field names exactly, so these snake_case names must equal the JSON
        /// keys.
        /// </summary>
        public int notification_id;
        public string title;
        public string sub_title;
        public string callback;
    }

    public static TelromexNotificationEvent Instance { get; private set; }

    public void OnLocalNotificationReceived(string json)
    {
        // Java gets the JSON before parsing, so a payload that fails to parse is still forwarded.
        TelromexNotification.OnLocalNotificationReceived(json);

        var param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexNotificationEvent OnLocalNotificationReceived:" + json);
        // A missing notification_id arrives as 0, and missing strings arrive as null.
        OnLocalNotificationReceivedEvent?.Invoke(param.notification_id,param.title,param.sub_title,param.callback);
    }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            Debug.Log("TelromexNotificationEvent.Awake:" + this);
        }
        else
        {
            Destroy(this);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
