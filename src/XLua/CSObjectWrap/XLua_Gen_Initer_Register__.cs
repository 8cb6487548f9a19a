namespace XLua.CSObjectWrap
{
    using XLua;

    /// <summary>
    /// The generated wraps' registration: hands each wrapped type and its __Register to the
    /// translator, which registers the wrap when Lua first needs the type. A LuaEnv calls Init
    /// when it starts.
    /// </summary>
    public class XLua_Gen_Initer_Register__
    {
        public static void Init(LuaEnv luaenv)
        {
            ObjectTranslator translator = luaenv.translator;
            translator.DelayWrapLoader(typeof(Blocks.UI.AdaptiveMobileKeyboard), BlocksUIAdaptiveMobileKeyboardWrap.__Register);
            translator.DelayWrapLoader(typeof(Blocks.Core.ObjectEjector), BlocksCoreObjectEjectorWrap.__Register);
        }
    }
}
