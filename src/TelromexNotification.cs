/*
 * A static bridge to a Java notification class. First use loads the class and creates the
 * TelromexNotificationEvent receiver. Schedule and cancel pass their arguments to Java by method
 * name, and a received notification's JSON is sent back to Java.
 */
using UnityEngine;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class TelromexNotification
{
    private static readonly AndroidJavaClass TelromexNotificationClass;

    static TelromexNotification()
    {
        TelromexNotificationClass = new AndroidJavaClass(TelromexPlugin.AndroidTelromexNotificationClass());
        InitEvent();
    }

    /// <summary>
    /// Empty: calling it forces the static constructor to run.
    /// </summary>
    public static void Init()
    {
    }

    /// <summary>
    /// The arguments go to Java in this order, and the same id is what CancelLocalNotification
    /// later takes.
    /// </summary>
    public static void ScheduleLocalNotification(int notificationId, string title, string subTitle, long delay,
        string callback)
    {
        TelromexNotificationClass.CallStatic(TelromexPlugin.NotificationScheduleLocalNotificationMethod(), notificationId, title, subTitle, delay,
            callback);
    }

    public static void CancelLocalNotification(int notificationId)
    {
        TelromexNotificationClass.CallStatic(TelromexPlugin.NotificationCancelLocalNotificationMethod(), notificationId);
    }

    /// <summary>
    /// TelromexNotificationEvent calls this before it raises its event.
    /// </summary>
    public static void OnLocalNotificationReceived(string json)
    {
        // Passes the raw JSON unchanged and reads nothing from it.
        TelromexNotificationClass.CallStatic(TelromexPlugin.NotificationOnLocalNotificationReceivedMethod(), json);
    }

    protected static void InitEvent()
    {
        Debug.Log("TelromexNotification.InitEvent");
        var type = typeof(TelromexNotificationEvent);
        var instance = new GameObject("TelromexNotification", type).GetComponent<TelromexNotificationEvent>();
        Debug.Log("TelromexNotification.InitEvent:" + instance);
        // Awake runs during the add, so a different Instance means an earlier receiver kept the
        // role and the new component destroyed itself.
        if (TelromexNotificationEvent.Instance != instance)
        {
            Debug.LogWarning("It looks like you have the " + type.Name + " on a GameObject in your scene. Please remove the script from your scene.");
        }
    }
}
