using XLua;
using Blocks.UI;

/// <summary>
/// Extension methods the generated wraps register for Lua (Lua reaches them only through the
/// wraps). Partial: each wrapped type's extensions may sit in a file of their own.
/// </summary>
public static partial class LuaExtension
{
    /// <summary>
    /// Replaces the keyboard's OnKeyboardHeightChanged with a call of the Lua function with the
    /// height; a null function clears it.
    /// </summary>
    public static void SetKeyboardHeightChangedFunc(this AdaptiveMobileKeyboard keyboard, LuaFunction func)
    {
        keyboard.OnKeyboardHeightChanged = func == null ? null : height => func.Call(height);
    }
}
