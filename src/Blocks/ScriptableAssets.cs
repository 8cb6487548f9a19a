using UnityEngine;

namespace Blocks
{
    /// <summary>
    /// Base of the game's own data assets (.asset files), which Lua loads with
    /// LuaAssets.LoadCustomAssets and reads through their fields.
    /// </summary>
    public class ScriptableAssets : ScriptableObject
    {
    }
}
