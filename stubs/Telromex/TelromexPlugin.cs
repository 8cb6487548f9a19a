// Stand-in for the Telromex ad/analytics/billing SDK's Unity plug-in: TelromexPlugin, which gives the
// bridges in src/Telromex*.cs the names of the SDK's Java classes and methods. Not the maker's code;
// written from the calls src/ makes. Each name here is an opaque placeholder (its own method name);
// there is no Java side behind it (see AndroidJavaObject in stubs/UnityEngine/Android.cs).
using System;

public static class TelromexPlugin
{
    /// <summary>The SDK renderer's plug-in event callback; there is no renderer here.</summary>
    public static IntPtr GetRenderThreadFunctionPointer() => IntPtr.Zero;

    public static string AndroidTelromexConfigClass() => nameof(AndroidTelromexConfigClass);
    public static string AndroidTelromexNotificationClass() => nameof(AndroidTelromexNotificationClass);
    public static string AndroidTelromexPayClass() => nameof(AndroidTelromexPayClass);
    public static string ConfigGetMethod() => nameof(ConfigGetMethod);
    public static string ConfigStartMethod() => nameof(ConfigStartMethod);
    public static string FrameSetMotionMethod() => nameof(FrameSetMotionMethod);
    public static string NotificationCancelLocalNotificationMethod() => nameof(NotificationCancelLocalNotificationMethod);
    public static string NotificationOnLocalNotificationReceivedMethod() => nameof(NotificationOnLocalNotificationReceivedMethod);
    public static string NotificationScheduleLocalNotificationMethod() => nameof(NotificationScheduleLocalNotificationMethod);
    public static string PayConsumeMethod() => nameof(PayConsumeMethod);
    public static string PayIsReadyMethod() => nameof(PayIsReadyMethod);
    public static string PayIsSubscriptionSupportedMethod() => nameof(PayIsSubscriptionSupportedMethod);
    public static string PayQueryPurchasesHistoryMethod() => nameof(PayQueryPurchasesHistoryMethod);
    public static string PayQueryPurchasesMethod() => nameof(PayQueryPurchasesMethod);
    public static string PayQuerySkuDetailsMethod() => nameof(PayQuerySkuDetailsMethod);
    public static string PayStartBillingMethod() => nameof(PayStartBillingMethod);
    public static string RecorderIsRecordingMethod() => nameof(RecorderIsRecordingMethod);
    public static string RecorderObtainFrameMethod() => nameof(RecorderObtainFrameMethod);
    public static string msa() => nameof(msa);
    public static string msaa() => nameof(msaa);
    public static string msaacc() => nameof(msaacc);
    public static string msaacca() => nameof(msaacca);
    public static string msaaccosp() => nameof(msaaccosp);
    public static string msaaccosps() => nameof(msaaccosps);
    public static string msaadi() => nameof(msaadi);
    public static string msaage() => nameof(msaage);
    public static string msaahb() => nameof(msaahb);
    public static string msaapc() => nameof(msaapc);
    public static string msaas() => nameof(msaas);
    public static string msaasb() => nameof(msaasb);
    public static string msaasba() => nameof(msaasba);
    public static string msacr() => nameof(msacr);
    public static string msagbai() => nameof(msagbai);
    public static string msagbdm() => nameof(msagbdm);
    public static string msaggaid() => nameof(msaggaid);
    public static string msagsi() => nameof(msagsi);
    public static string msagui() => nameof(msagui);
    public static string msagupdt() => nameof(msagupdt);
    public static string msagvcfr() => nameof(msagvcfr);
    public static string msant() => nameof(msant);
    public static string msaoe() => nameof(msaoe);
    public static string msaogic() => nameof(msaogic);
    public static string msaogig() => nameof(msaogig);
    public static string msaogip() => nameof(msaogip);
    public static string msaogpfal() => nameof(msaogpfal);
    public static string msaogpfl() => nameof(msaogpfl);
    public static string msaogpsl() => nameof(msaogpsl);
}
