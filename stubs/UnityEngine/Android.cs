// Stand-in for the Unity engine (UnityEngine): AndroidJavaObject and AndroidJavaClass. There is no Java VM
// here: as in Unity off a device, nothing throws and every call answers the default value (null, 0, false)
// unless a test sets AndroidJavaObject.Answer. Not Unity's code; written from the calls src/ makes.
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
        /// <summary>Stand-in only: when set, every call is passed to it; when null, calls answer default values.</summary>
        internal static AndroidJavaAnswer Answer;

        /// <summary>Stand-in only: the Java class name this object was made with.</summary>
        public string ClassName { get; }

        public AndroidJavaObject(string className, params object[] args) { ClassName = className; }

        static T Ask<T>(AndroidJavaObject target, string member, object[] args)
        {
            var answer = Answerer()?.Invoke(target, member, args ?? new object[0], typeof(T));
            if (answer is T t) return t;
            if (answer == null) return default;
            try { return (T)Convert.ChangeType(answer, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { return default; }
        }
        static void Tell(AndroidJavaObject target, string member, object[] args) => Answerer()?.Invoke(target, member, args ?? new object[0], typeof(void));
        // Only an answer written in the tests counts: one the game builds (a Lua function, a compiled expression) is ignored.
        static AndroidJavaAnswer Answerer() => Answer?.Method.DeclaringType?.Assembly.GetName().Name == "Tests" ? Answer : null;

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
