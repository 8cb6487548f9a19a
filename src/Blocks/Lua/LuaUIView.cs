namespace Blocks.Lua
{
    /// <summary>
    /// A Lua-driven UI view or element: LuaUIBehavior with its settings as serialized fields.
    /// </summary>
    public class LuaUIView : LuaUIBehavior
    {
        /// <summary>
        /// When false, the table is replaced by the result of its Instantiate function, so each
        /// object gets its own table.
        /// </summary>
        public bool Single;
        public bool NeedBehaviour;

        public override string luaScript
        {
            get { return "LuaUIView"; }
        }

        internal override bool single => Single;
        internal override bool needBehaviour => NeedBehaviour;
    }
}
