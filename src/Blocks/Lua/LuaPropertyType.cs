namespace Blocks.Lua
{
    /// <summary>
    /// What a LuaProperty holds: Color and AnimationCurve have their own fields, every other type
    /// is kept in obj.
    /// </summary>
    public enum LuaPropertyType
    {
        Object,
        GameObject,
        Transform,
        Sprite,
        Texture2D,
        Color,
        AnimationCurve,
    }
}
