// Stand-in for the Unity engine (UnityEngine): AndroidJavaObject and AndroidJavaClass. There is no Java VM
// here: nothing throws, and unless a test sets AndroidJavaObject.Answer, the device and the Telromex SDK
// answer only what the code's own contracts need (Device below); every other call answers the default
// value (null, 0, false), so billing stays unpaid and there is no recorder. Not Unity's code; written from
// the calls src/ makes.
using System;
using System.Globalization;

// Answer is for the tests only: internal, so a game's Lua script cannot reach it through CS (nor make billing pass).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace UnityEngine
{
    /// <summary>Stand-in only: answers one Java call. target is the object or class called; member the method or
    /// field name; args the arguments (for Set/SetStatic, the value); resultType the type asked for (typeof(void)
    /// for Call, CallStatic, Set and SetStatic). The answer is converted to the type asked for.</summary>
    public delegate object AndroidJavaAnswer(AndroidJavaObject target, string member, object[] args, Type resultType);

    public class AndroidJavaObject : IDisposable
    {
        /// <summary>Stand-in only: when set, every call is passed to it; when null, the device and the SDK answer (Device).</summary>
        internal static AndroidJavaAnswer Answer;

        /// <summary>Stand-in only: the Java class name this object was made with.</summary>
        public string ClassName { get; }
        // An android.graphics.Rect's height, as getWindowVisibleDisplayFrame fills it.
        int height;

        public AndroidJavaObject(string className, params object[] args) { ClassName = className; }

        static T Ask<T>(AndroidJavaObject target, string member, object[] args)
        {
            var answer = Answerer()(target, member, args ?? new object[0], typeof(T));
            if (answer is T t) return t;
            if (answer == null) return default;
            try { return (T)Convert.ChangeType(answer, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { return default; }
        }
        static void Tell(AndroidJavaObject target, string member, object[] args) => Answerer()(target, member, args ?? new object[0], typeof(void));
        // Only an answer written in the tests counts: one the game builds (a Lua function, a compiled expression) is ignored.
        static AndroidJavaAnswer Answerer() => Answer?.Method.DeclaringType?.Assembly.GetName().Name == "Tests" ? Answer : Device;

        /// <summary>The device and the Telromex SDK: UnityPlayer's activity → player → view, whose visible frame is the
        /// screen less the keyboard while TouchScreenKeyboard.visible (the user opened it); the SDK's video check frame
        /// rate (above zero) and its user info (a JSON object). Anything else answers the default value.</summary>
        static object Device(AndroidJavaObject target, string member, object[] args, Type resultType)
        {
            switch (target.ClassName + "." + member)
            {
                case "com.unity3d.player.UnityPlayer.currentActivity": return new AndroidJavaObject("android.app.Activity");
                case "android.app.Activity.mUnityPlayer": return new AndroidJavaObject("com.unity3d.player.UnityPlayer");
                case "com.unity3d.player.UnityPlayer.getView": return new AndroidJavaObject("android.view.View");
                case "android.view.View.getWindowVisibleDisplayFrame":
                    ((AndroidJavaObject)args[0]).height = Screen.height - (TouchScreenKeyboard.visible ? (int)TouchScreenKeyboard.area.height : 0);
                    return null;
                case "android.graphics.Rect.height": return target.height;
            }
            if (target.ClassName == TelromexPlugin.msa() && member == TelromexPlugin.msagvcfr()) return 10;
            if (target.ClassName == TelromexPlugin.msa() && member == TelromexPlugin.msagui()) return "{}";
            return null;
        }

        public void Call(string methodName, params object[] args) => Tell(this, methodName, args);
        public T Call<T>(string methodName, params object[] args) => Ask<T>(this, methodName, args);
        public void CallStatic(string methodName, params object[] args) => Tell(this, methodName, args);
        public T CallStatic<T>(string methodName, params object[] args) => Ask<T>(this, methodName, args);
        public T Get<T>(string fieldName) => Ask<T>(this, fieldName, null);
        public void Set<T>(string fieldName, T val) => Tell(this, fieldName, new object[] { val });
        public T GetStatic<T>(string fieldName) => Ask<T>(this, fieldName, null);
        public void SetStatic<T>(string fieldName, T val) => Tell(this, fieldName, new object[] { val });
        public IntPtr GetRawObject() => IntPtr.Zero;
        public IntPtr GetRawClass() => IntPtr.Zero;
        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
