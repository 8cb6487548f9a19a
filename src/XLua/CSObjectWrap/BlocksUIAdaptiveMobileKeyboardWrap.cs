/*
 * Exposes Blocks.UI.AdaptiveMobileKeyboard to Lua through xLua. __Register installs the instance
 * methods, property getters and property setters into the type's object metatable, and installs a
 * constructor into its class table. Every callback looks up the ObjectTranslator bound to the Lua
 * state, reads the target instance from stack slot 1 and any argument from slot 2, then calls or
 * accesses the C# member. Each returns the number of values it pushed back to Lua. A C# exception
 * is raised as a Lua error that carries the exception text. Registration must run before Lua code
 * touches the type.
 */
namespace XLua.CSObjectWrap
{
    using System;
    using XLua;

    public class BlocksUIAdaptiveMobileKeyboardWrap
    {
        public static void __Register(IntPtr L)
        {
            ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
            Type type = typeof(Blocks.UI.AdaptiveMobileKeyboard);
            // The trailing counts match the registrations below: no metamethods, four methods,
            // four getters and four setters. Adding or removing a member means changing these
            // numbers together with the RegisterFunc calls.
            Utils.BeginObjectRegister(type, L, translator, 0, 4, 4, 4);
            // Method, getter and setter tables are separate, so the same name can appear as both a
            // getter and a setter without clashing, as Inputfield does.
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "AdjustHeightByKeyboard", _m_AdjustHeightByKeyboard);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "GetAndroidKeyboardHeight", _m_GetAndroidKeyboardHeight);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "GetIOSKeyboardHeight", _m_GetIOSKeyboardHeight);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "SetKeyboardHeightChangedFunc", _m_SetKeyboardHeightChangedFunc);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "Inputfield", _g_get_Inputfield);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "AdaptRt", _g_get_AdaptRt);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "OnKeyboardHeightChanged", _g_get_OnKeyboardHeightChanged);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "HideInput", _g_get_HideInput);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "Inputfield", _s_set_Inputfield);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "AdaptRt", _s_set_AdaptRt);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "OnKeyboardHeightChanged", _s_set_OnKeyboardHeightChanged);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "HideInput", _s_set_HideInput);
            Utils.EndObjectRegister(type, L, translator, null, null, null, null, null);
            // The class table gets only the constructor. It has no static getters or setters,
            // because none are registered between BeginClassRegister and EndClassRegister.
            Utils.BeginClassRegister(type, L, __CreateInstance, 1, 0, 0);
            Utils.EndClassRegister(type, L, translator);
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int __CreateInstance(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                // When Lua calls the class table, the table itself arrives as the first stack
                // value. A top of exactly 1 therefore means a call with no constructor arguments.
                // Any argument makes the top 2 or more, which falls through to the
                // invalid-arguments error.
                if (LuaDLL.Lua.lua_gettop(L) == 1)
                {
                    Blocks.UI.AdaptiveMobileKeyboard obj = new Blocks.UI.AdaptiveMobileKeyboard();
                    // The new instance is pushed as one result, so that local k =
                    // AdaptiveMobileKeyboard() receives it.
                    translator.Push(L, obj);
                    return 1;
                }
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
            return LuaDLL.Lua.luaL_error(L, "invalid arguments to Blocks.UI.AdaptiveMobileKeyboard constructor!");
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _m_AdjustHeightByKeyboard(IntPtr L)
        {
            // The instance comes from slot 1, so Lua must use colon syntax,
            // kb:AdjustHeightByKeyboard(). With a dot call, slot 1 holds something else, the cast
            // throws, and the catch reports it as a Lua error.
            try
            {
                ((Blocks.UI.AdaptiveMobileKeyboard)ObjectTranslatorPool.Instance.Find(L).FastGetCSObj(L, 1)).AdjustHeightByKeyboard();
                // Zero results, because the wrapped method returns nothing.
                return 0;
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _m_GetAndroidKeyboardHeight(IntPtr L)
        {
            try
            {
                int androidKeyboardHeight = ((Blocks.UI.AdaptiveMobileKeyboard)ObjectTranslatorPool.Instance.Find(L).FastGetCSObj(L, 1)).GetAndroidKeyboardHeight();
                // The Android height is an int and is pushed as a Lua integer. The iOS height
                // below is a float, pushed with lua_pushnumber. For example, 300 arrives in Lua as
                // 300, while 300.5 keeps its fraction.
                LuaDLL.Lua.xlua_pushinteger(L, androidKeyboardHeight);
                return 1;
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _m_GetIOSKeyboardHeight(IntPtr L)
        {
            try
            {
                float iOSKeyboardHeight = ((Blocks.UI.AdaptiveMobileKeyboard)ObjectTranslatorPool.Instance.Find(L).FastGetCSObj(L, 1)).GetIOSKeyboardHeight();
                LuaDLL.Lua.lua_pushnumber(L, iOSKeyboardHeight);
                return 1;
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _m_SetKeyboardHeightChangedFunc(IntPtr L)
        {
            try
            {
                // Unlike the other methods, this one is wrapped from the static
                // LuaExtension.SetKeyboardHeightChangedFunc. xLua presents it on the instance, so
                // kb:SetKeyboardHeightChangedFunc(f) passes kb in slot 1 and f in slot 2.
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.UI.AdaptiveMobileKeyboard adaptiveMobileKeyboard = (Blocks.UI.AdaptiveMobileKeyboard)translator.FastGetCSObj(L, 1);
                // Slot 2 is converted to a LuaFunction handle, which is passed on unchanged
                // together with the instance.
                LuaFunction func = (LuaFunction)translator.GetObject(L, 2, typeof(LuaFunction));
                LuaExtension.SetKeyboardHeightChangedFunc(adaptiveMobileKeyboard, func);
                return 0;
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _g_get_Inputfield(IntPtr L)
        {
            try
            {
                // Getters share one shape: the translator pushes the field's value converted to a
                // Lua value, and exactly one result is reported.
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                translator.Push(L, ((Blocks.UI.AdaptiveMobileKeyboard)translator.FastGetCSObj(L, 1)).Inputfield);
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
            // This point is reached only when the push succeeded. A failure returns through
            // luaL_error instead.
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _g_get_AdaptRt(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                translator.Push(L, ((Blocks.UI.AdaptiveMobileKeyboard)translator.FastGetCSObj(L, 1)).AdaptRt);
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _g_get_OnKeyboardHeightChanged(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                translator.Push(L, ((Blocks.UI.AdaptiveMobileKeyboard)translator.FastGetCSObj(L, 1)).OnKeyboardHeightChanged);
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _g_get_HideInput(IntPtr L)
        {
            try
            {
                Blocks.UI.AdaptiveMobileKeyboard adaptiveMobileKeyboard = (Blocks.UI.AdaptiveMobileKeyboard)ObjectTranslatorPool.Instance.Find(L).FastGetCSObj(L, 1);
                // The bool is pushed as a Lua boolean directly, without going through the
                // translator.
                LuaDLL.Lua.lua_pushboolean(L, adaptiveMobileKeyboard.HideInput);
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
            return 1;
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _s_set_Inputfield(IntPtr L)
        {
            try
            {
                // Setters read the new value from slot 2, because Lua's property assignment passes
                // the instance first and the value second. They report zero results.
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                ((Blocks.UI.AdaptiveMobileKeyboard)translator.FastGetCSObj(L, 1)).Inputfield = (UnityEngine.UI.InputField)translator.GetObject(L, 2, typeof(UnityEngine.UI.InputField));
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _s_set_AdaptRt(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                ((Blocks.UI.AdaptiveMobileKeyboard)translator.FastGetCSObj(L, 1)).AdaptRt = (UnityEngine.RectTransform)translator.GetObject(L, 2, typeof(UnityEngine.RectTransform));
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _s_set_OnKeyboardHeightChanged(IntPtr L)
        {
            try
            {
                // Assigning this property converts the Lua value in slot 2 into a
                // KeyboardHeightChanged delegate. SetKeyboardHeightChangedFunc, by contrast,
                // receives a raw LuaFunction.
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                ((Blocks.UI.AdaptiveMobileKeyboard)translator.FastGetCSObj(L, 1)).OnKeyboardHeightChanged = translator.GetDelegate<Blocks.UI.AdaptiveMobileKeyboard.KeyboardHeightChanged>(L, 2);
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
            return 0;
        }

        [MonoPInvokeCallback(typeof(LuaDLL.lua_CSFunction))]
        private static int _s_set_HideInput(IntPtr L)
        {
            // lua_toboolean follows Lua truthiness: only nil and false give false. Any other
            // value, including 0 or an empty string, sets HideInput to true, so kb.HideInput = 0
            // turns it on.
            try
            {
                ((Blocks.UI.AdaptiveMobileKeyboard)ObjectTranslatorPool.Instance.Find(L).FastGetCSObj(L, 1)).HideInput = LuaDLL.Lua.lua_toboolean(L, 2);
            }
            catch (Exception exception)
            {
                return LuaDLL.Lua.luaL_error(L, "c# exception:" + exception);
            }
            return 0;
        }
    }
}
