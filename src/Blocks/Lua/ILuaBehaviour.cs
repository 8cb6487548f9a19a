namespace Blocks.Lua
{
    /// <summary>
    /// Marks a component that forwards Unity messages to functions of its Lua table.
    /// </summary>
    public interface ILuaBehaviour
    {
    }
}
