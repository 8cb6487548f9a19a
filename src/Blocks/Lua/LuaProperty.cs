/*
 * Describes one inspector-editable value that is written into a Lua table under its own name. It
 * also maps the value's kind to three things: the field that holds it, its C# type and its
 * Lua-side type path. BingingProperty writes whichever value field the kind selects, and the other
 * three methods answer for that same kind.
 */
using System;
using UnityEngine;
using XLua;

namespace Blocks.Lua
{
    [Serializable]
    public class LuaProperty
    {
        /// <summary>
        /// Key under which the value is stored in the Lua table.
        /// </summary>
        public string name;
        public LuaPropertyType type;
        /// <summary>
        /// Only one of the three value fields is read, picked by type: Color uses color,
        /// AnimationCurve uses animationCurve, and every other kind uses obj.
        /// </summary>
        public UnityEngine.Object obj;
        public Color color;
        public AnimationCurve animationCurve;

        /// <summary>
        /// New properties start as the Object kind, so they bind obj until the kind is changed.
        /// </summary>
        public LuaProperty(string _name)
        {
            name = _name;
            type = LuaPropertyType.Object;
        }

        /// <summary>
        /// Writes a single entry into the table; an existing entry with the same name is
        /// overwritten.
        /// </summary>
        public void BingingProperty(ref LuaTable table)
        {
            switch (type)
            {
                case LuaPropertyType.Color:
                    table.Set(name, color);
                    break;
                case LuaPropertyType.AnimationCurve:
                    table.Set(name, animationCurve);
                    break;
                default:
                    table.Set(name, obj);
                    break;
            }
        }

        /// <summary>
        /// Returns the name of the C# field that holds the value for the current kind, matching the
        /// branch BingingProperty reads; GameObject, Transform, Sprite, Texture2D and Object all
        /// fall to "obj".
        /// </summary>
        public string GetSerializePropertyName()
        {
            switch (type)
            {
                case LuaPropertyType.Color:
                    return "color";
                case LuaPropertyType.AnimationCurve:
                    return "animationCurve";
                default:
                    return "obj";
            }
        }
        
        /// <summary>
        /// The default branch covers Object and any kind not listed, giving UnityEngine.Object.
        /// </summary>
        public Type GetPropertyType()
        {
            switch (type)
            {
                case LuaPropertyType.GameObject:
                    return typeof(GameObject);
                case LuaPropertyType.Transform:
                    return typeof(Transform);
                case LuaPropertyType.Sprite:
                    return typeof(Sprite);
                case LuaPropertyType.Texture2D:
                    return typeof(Texture2D);
                case LuaPropertyType.Color:
                    return typeof(Color);
                case LuaPropertyType.AnimationCurve:
                    return typeof(AnimationCurve);
                default:
                    return typeof(UnityEngine.Object);
            }
        }

        /// <summary>
        /// The strings are the xLua "CS." paths of the same types GetPropertyType returns, so the
        /// two switches must stay in step.
        /// </summary>
        public string GetLuaType()
        {
            switch (type)
            {
                case LuaPropertyType.GameObject:
                    return "CS.UnityEngine.GameObject";
                case LuaPropertyType.Transform:
                    return "CS.UnityEngine.Transform";
                case LuaPropertyType.Sprite:
                    return "CS.UnityEngine.Sprite";
                case LuaPropertyType.Texture2D:
                    return "CS.UnityEngine.Texture2D";
                case LuaPropertyType.Color:
                    return "CS.UnityEngine.Color";
                case LuaPropertyType.AnimationCurve:
                    return "CS.UnityEngine.AnimationCurve";
                default:
                    return "CS.UnityEngine.Object";
            }
        }
    }
}
