namespace Blocks.Lua
{
    /// <summary>
    /// One source of Lua modules for LuaLoader: returns the module's bytes for a require name, or
    /// null when it has none; may change filepath (the chunk name).
    /// </summary>
    public interface ILuaLoader
    {
        byte[] Load(ref string filepath);
    }
}
