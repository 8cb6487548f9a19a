/*
 * Exposes Blocks.Core.ObjectEjector to Lua through xLua. __Register fills the type's method,
 * getter and setter tables, plus a class table whose call runs __CreateInstance. Each callback
 * looks up the ObjectTranslator for the calling state, reads the ejector from stack slot 1 and its
 * arguments from slot 2 onward, then forwards to the ejector or to the static LuaExtension
 * helpers. Overloaded entries pick a branch by argument count and Lua type, and fill omitted
 * trailing parameters with fixed defaults. Exceptions and unmatched argument lists become Lua
 * errors, and the class keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XLua;
using LuaAPI = XLua.LuaDLL.Lua;
using LuaCSFunction = XLua.LuaDLL.lua_CSFunction;

namespace XLua.CSObjectWrap
{
    /// <summary>
    /// Holds only static callbacks; each one receives just the Lua state pointer, so all per-call
    /// data comes from the Lua stack.
    /// </summary>
    public class BlocksCoreObjectEjectorWrap
    {
        /// <summary>
        /// Builds the Lua-side view of the type for state L. Every object-member RegisterFunc call
        /// must sit between BeginObjectRegister and EndObjectRegister, because those calls add
        /// entries to the tables the Begin call prepared. Class registration follows the same
        /// Begin/End bracketing afterwards.
        /// </summary>
        public static void __Register(IntPtr L)
        {
            // The translator is looked up per Lua state, so each state's registration is tied to
            // that state's own translator.
            ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
            Type type = typeof(Blocks.Core.ObjectEjector);
            // The 13, 9 and 9 here equal the method, getter and setter registrations that follow.
            // Keep them in step when adding or removing a member.
            Utils.BeginObjectRegister(type, L, translator, 0, 13, 9, 9, -1);

            // METHOD_IDX is the method table set up by BeginObjectRegister. Names registered here
            // become callable as ejector:Name(...).
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "Eject", _m_Eject);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "Collect", _m_Collect);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "CollectFixation", _m_CollectFixation);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "CollectArea", _m_CollectArea);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "CollectExclude", _m_CollectExclude);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "CleanUp", _m_CleanUp);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "LuaEjectSetWeights", _m_LuaEjectSetWeights);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "LuaEjectByNum", _m_LuaEjectByNum);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "LuaEjectByAmount", _m_LuaEjectByAmount);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "LuaCollect", _m_LuaCollect);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "LuaCollectFixation", _m_LuaCollectFixation);
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "LuaCollectArea", _m_LuaCollectArea);
            // Lua callers must use the exact spelling LuaCollectExculde. This entry is paired with
            // _m_LuaCollectExculde, not with the CollectExclude entry above.
            Utils.RegisterFunc(L, Utils.METHOD_IDX, "LuaCollectExculde", _m_LuaCollectExculde);

            // GETTER_IDX holds the getters. Reading ejector.name from Lua calls the matching _g_get_
            // function.
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "allowRotate", _g_get_allowRotate);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "samples", _g_get_samples);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "weights", _g_get_weights);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "objPools", _g_get_objPools);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "objActives", _g_get_objActives);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "objHeaps", _g_get_objHeaps);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "defaultMax", _g_get_defaultMax);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "ejectDuration", _g_get_ejectDuration);
            Utils.RegisterFunc(L, Utils.GETTER_IDX, "ejectEase", _g_get_ejectEase);

            // SETTER_IDX holds the setters. Assigning ejector.name = v from Lua calls the matching
            // _s_set_ function.
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "allowRotate", _s_set_allowRotate);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "samples", _s_set_samples);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "weights", _s_set_weights);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "objPools", _s_set_objPools);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "objActives", _s_set_objActives);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "objHeaps", _s_set_objHeaps);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "defaultMax", _s_set_defaultMax);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "ejectDuration", _s_set_ejectDuration);
            Utils.RegisterFunc(L, Utils.SETTER_IDX, "ejectEase", _s_set_ejectEase);

            // Closes object registration. It passes no extra handlers, so Lua-side member lookups
            // rely on the method, getter and setter tables filled above.
            Utils.EndObjectRegister(type, L, translator, null, null, null, null, null);

            // Registers __CreateInstance as what runs when Lua calls the class table. No static
            // getters or setters are added for this type.
            Utils.BeginClassRegister(type, L, __CreateInstance, 1, 0, 0);
            Utils.EndClassRegister(type, L, translator);
        }

        /// <summary>
        /// Runs when Lua calls the class table. Under Lua's call semantics the class table itself
        /// is the first stack value, so a stack top of exactly 1 means no constructor arguments
        /// were passed. Any other count falls through to the 'invalid arguments' error.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int __CreateInstance(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                if (LuaAPI.lua_gettop(L) == 1)
                {
                    Blocks.Core.ObjectEjector result = new Blocks.Core.ObjectEjector();
                    // Pushes the new instance and returns 1, so Lua receives it as the call's
                    // single result.
                    translator.Push(L, result);
                    return 1;
                }
            }
            catch (Exception e)
            {
                // luaL_error raises the Lua error and does not return normally; the return only
                // satisfies the C# signature. The message embeds the exception's full ToString
                // text, stack trace included.
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            // Reached whenever the stack holds anything other than the single class value, e.g.
            // ObjectEjector(5).
            return LuaAPI.luaL_error(L, "invalid arguments to Blocks.Core.ObjectEjector constructor!");
        }

        /// <summary>
        /// Dispatches Lua calls of Eject to one of six overloads. Slot 1 is the ejector, so argc
        /// counts it: ejector:Eject(pos, sample, 2.5) has argc 4. Branches are tried in order and
        /// the first whose count and types match wins. The three Vector3-origin forms are all
        /// tested before any GameObject-origin form.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_Eject(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                // If slot 1 does not hold an ObjectEjector, for example when a script uses a dot
                // instead of a colon, the cast or the later method call throws. The catch below
                // then reports it as a Lua error.
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                int argc = LuaAPI.lua_gettop(L);

                // Six values: origin position, sample, distance, number and max. The last three
                // are only type-checked as numbers, with no range check, so zero or negative
                // counts reach Eject unchanged.
                if (argc == 6 && translator.Assignable<Vector3>(L, 2) && translator.Assignable<GameObject>(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 5) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 6))
                {
                    Vector3 origin;
                    translator.Get(L, 2, out origin);
                    GameObject sample = (GameObject)translator.GetObject(L, 3, typeof(GameObject));
                    // Lua numbers arrive as doubles and the cast to float can lose precision. For
                    // instance, 0.1 becomes roughly 0.100000001.
                    float dis = (float)LuaAPI.lua_tonumber(L, 4);
                    int number = LuaAPI.xlua_tointeger(L, 5);
                    int max = LuaAPI.xlua_tointeger(L, 6);
                    ejector.Eject(origin, sample, dis, number, max);
                    return 0;
                }
                // Five values: max is omitted, so -1 is passed in its place.
                if (argc == 5 && translator.Assignable<Vector3>(L, 2) && translator.Assignable<GameObject>(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 5))
                {
                    Vector3 origin;
                    translator.Get(L, 2, out origin);
                    GameObject sample = (GameObject)translator.GetObject(L, 3, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 4);
                    int number = LuaAPI.xlua_tointeger(L, 5);
                    ejector.Eject(origin, sample, dis, number, -1);
                    return 0;
                }
                // Four values: only origin, sample and distance. number defaults to 1 and max to
                // -1, so ejector:Eject(pos, sample, 3) becomes Eject(pos, sample, 3f, 1, -1).
                if (argc == 4 && translator.Assignable<Vector3>(L, 2) && translator.Assignable<GameObject>(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4))
                {
                    Vector3 origin;
                    translator.Get(L, 2, out origin);
                    GameObject sample = (GameObject)translator.GetObject(L, 3, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 4);
                    ejector.Eject(origin, sample, dis, 1, -1);
                    return 0;
                }
                // The same three shapes with a GameObject as origin. These are reached only after
                // the Vector3-origin branches failed to match.
                if (argc == 6 && translator.Assignable<GameObject>(L, 2) && translator.Assignable<GameObject>(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 5) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 6))
                {
                    GameObject origin = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    GameObject sample = (GameObject)translator.GetObject(L, 3, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 4);
                    int number = LuaAPI.xlua_tointeger(L, 5);
                    int max = LuaAPI.xlua_tointeger(L, 6);
                    ejector.Eject(origin, sample, dis, number, max);
                    return 0;
                }
                if (argc == 5 && translator.Assignable<GameObject>(L, 2) && translator.Assignable<GameObject>(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 5))
                {
                    GameObject origin = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    GameObject sample = (GameObject)translator.GetObject(L, 3, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 4);
                    int number = LuaAPI.xlua_tointeger(L, 5);
                    ejector.Eject(origin, sample, dis, number, -1);
                    return 0;
                }
                // Shortest GameObject-origin form; number and max take the same 1 and -1 defaults
                // as the Vector3 form.
                if (argc == 4 && translator.Assignable<GameObject>(L, 2) && translator.Assignable<GameObject>(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4))
                {
                    GameObject origin = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    GameObject sample = (GameObject)translator.GetObject(L, 3, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 4);
                    ejector.Eject(origin, sample, dis, 1, -1);
                    return 0;
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown inside ObjectEjector.Eject itself land here too, not only
                // failures while reading arguments.
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            // Reached when no branch matched, e.g. ejector:Eject(pos) with too few values, or a
            // string where the distance belongs.
            return LuaAPI.luaL_error(L, "invalid arguments to Blocks.Core.ObjectEjector.Eject!");
        }

        /// <summary>
        /// Two forms: ejector:Collect(go, dis, duration) and ejector:Collect(go, dis). The shorter
        /// form passes 1 as duration. The four-value branch is tested first, and both require a
        /// GameObject in slot 2 and numbers after it.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_Collect(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                int argc = LuaAPI.lua_gettop(L);

                if (argc == 4 && translator.Assignable<GameObject>(L, 2) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4))
                {
                    GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 3);
                    float duration = (float)LuaAPI.lua_tonumber(L, 4);
                    ejector.Collect(go, dis, duration);
                    return 0;
                }
                // Three values: duration omitted, so Collect(go, 2) forwards Collect(go, 2f, 1f).
                if (argc == 3 && translator.Assignable<GameObject>(L, 2) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 3))
                {
                    GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 3);
                    ejector.Collect(go, dis, 1f);
                    return 0;
                }
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return LuaAPI.luaL_error(L, "invalid arguments to Blocks.Core.ObjectEjector.Collect!");
        }

        /// <summary>
        /// Follows the Collect pattern but adds a second GameObject, fixation, in slot 4 between
        /// distance and duration. Leaving out duration passes 1.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_CollectFixation(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                int argc = LuaAPI.lua_gettop(L);

                if (argc == 5 && translator.Assignable<GameObject>(L, 2) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 3) && translator.Assignable<GameObject>(L, 4) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 5))
                {
                    GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 3);
                    GameObject fixation = (GameObject)translator.GetObject(L, 4, typeof(GameObject));
                    float duration = (float)LuaAPI.lua_tonumber(L, 5);
                    ejector.CollectFixation(go, dis, fixation, duration);
                    return 0;
                }
                if (argc == 4 && translator.Assignable<GameObject>(L, 2) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 3) && translator.Assignable<GameObject>(L, 4))
                {
                    GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 3);
                    GameObject fixation = (GameObject)translator.GetObject(L, 4, typeof(GameObject));
                    ejector.CollectFixation(go, dis, fixation, 1f);
                    return 0;
                }
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return LuaAPI.luaL_error(L, "invalid arguments to Blocks.Core.ObjectEjector.CollectFixation!");
        }

        /// <summary>
        /// Mirrors CollectFixation, forwarding the slot 4 GameObject as area. Duration defaults to
        /// 1 when argc is 4.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_CollectArea(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                int argc = LuaAPI.lua_gettop(L);

                if (argc == 5 && translator.Assignable<GameObject>(L, 2) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 3) && translator.Assignable<GameObject>(L, 4) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 5))
                {
                    GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 3);
                    GameObject area = (GameObject)translator.GetObject(L, 4, typeof(GameObject));
                    float duration = (float)LuaAPI.lua_tonumber(L, 5);
                    ejector.CollectArea(go, dis, area, duration);
                    return 0;
                }
                if (argc == 4 && translator.Assignable<GameObject>(L, 2) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 3) && translator.Assignable<GameObject>(L, 4))
                {
                    GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 3);
                    GameObject area = (GameObject)translator.GetObject(L, 4, typeof(GameObject));
                    ejector.CollectArea(go, dis, area, 1f);
                    return 0;
                }
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return LuaAPI.luaL_error(L, "invalid arguments to Blocks.Core.ObjectEjector.CollectArea!");
        }

        /// <summary>
        /// Mirrors CollectArea, forwarding the slot 4 GameObject as exclude. Duration defaults to 1
        /// when argc is 4, and Lua reaches this through the name CollectExclude.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_CollectExclude(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                int argc = LuaAPI.lua_gettop(L);

                if (argc == 5 && translator.Assignable<GameObject>(L, 2) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 3) && translator.Assignable<GameObject>(L, 4) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 5))
                {
                    GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 3);
                    GameObject exclude = (GameObject)translator.GetObject(L, 4, typeof(GameObject));
                    float duration = (float)LuaAPI.lua_tonumber(L, 5);
                    ejector.CollectExclude(go, dis, exclude, duration);
                    return 0;
                }
                if (argc == 4 && translator.Assignable<GameObject>(L, 2) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 3) && translator.Assignable<GameObject>(L, 4))
                {
                    GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    float dis = (float)LuaAPI.lua_tonumber(L, 3);
                    GameObject exclude = (GameObject)translator.GetObject(L, 4, typeof(GameObject));
                    ejector.CollectExclude(go, dis, exclude, 1f);
                    return 0;
                }
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return LuaAPI.luaL_error(L, "invalid arguments to Blocks.Core.ObjectEjector.CollectExclude!");
        }

        /// <summary>
        /// Performs no argument checks, so any values after the ejector are ignored. It returns no
        /// results unless the cast or CleanUp throws, in which case the catch raises a Lua error.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_CleanUp(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                ejector.CleanUp();
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        /// <summary>
        /// Forwards to the static LuaExtension.LuaEjectSetWeights with the ejector as its first
        /// argument. Unlike the overloaded entries, nothing here checks argc or types before
        /// converting slot 2 to int[].
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_LuaEjectSetWeights(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                int[] weights = (int[])translator.GetObject(L, 2, typeof(int[]));
                LuaExtension.LuaEjectSetWeights(ejector, weights);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        /// <summary>
        /// Two overloads chosen by argc. With 8 values the order is dis, rand, angle, origin,
        /// limitLongestP, number, max. With 6 values it is origin, target, limitLongestP, number,
        /// max. The two forms are told apart by count first, then by whether slot 2 is a number or
        /// a GameObject.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_LuaEjectByNum(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                int argc = LuaAPI.lua_gettop(L);

                if (argc == 8 && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 2) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4) && translator.Assignable<GameObject>(L, 5) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 6) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 7) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 8))
                {
                    float dis = (float)LuaAPI.lua_tonumber(L, 2);
                    float rand = (float)LuaAPI.lua_tonumber(L, 3);
                    float angle = (float)LuaAPI.lua_tonumber(L, 4);
                    GameObject origin = (GameObject)translator.GetObject(L, 5, typeof(GameObject));
                    float limitLongestP = (float)LuaAPI.lua_tonumber(L, 6);
                    // number and max come from slots 7 and 8 here. LuaEjectByAmount puts its
                    // integer amount before limitLongestP instead, so the two calls are not
                    // interchangeable by position.
                    int number = LuaAPI.xlua_tointeger(L, 7);
                    int max = LuaAPI.xlua_tointeger(L, 8);
                    LuaExtension.LuaEjectByNum(ejector, dis, rand, angle, origin, limitLongestP, number, max);
                    return 0;
                }
                // Six-value form: two GameObjects followed by limitLongestP, number and max. There
                // is no direction, spread or angle input in this shape.
                if (argc == 6 && translator.Assignable<GameObject>(L, 2) && translator.Assignable<GameObject>(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 5) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 6))
                {
                    GameObject origin = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    GameObject target = (GameObject)translator.GetObject(L, 3, typeof(GameObject));
                    float limitLongestP = (float)LuaAPI.lua_tonumber(L, 4);
                    int number = LuaAPI.xlua_tointeger(L, 5);
                    int max = LuaAPI.xlua_tointeger(L, 6);
                    LuaExtension.LuaEjectByNum(ejector, origin, target, limitLongestP, number, max);
                    return 0;
                }
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return LuaAPI.luaL_error(L, "invalid arguments to Blocks.Core.ObjectEjector.LuaEjectByNum!");
        }

        /// <summary>
        /// Takes the same two shapes as LuaEjectByNum, but the integer amount comes before
        /// limitLongestP. 8 values: dis, rand, angle, origin, amount, limitLongestP, max; 6 values:
        /// origin, target, amount, limitLongestP, max. Both slots pass the same LUA_TNUMBER test,
        /// so swapping them goes undetected: LuaEjectByAmount(o, t, 0.5, 3, 10) reads 0.5 as the
        /// integer amount and 3 as limitLongestP.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_LuaEjectByAmount(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                int argc = LuaAPI.lua_gettop(L);

                if (argc == 8 && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 2) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4) && translator.Assignable<GameObject>(L, 5) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 6) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 7) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 8))
                {
                    float dis = (float)LuaAPI.lua_tonumber(L, 2);
                    float rand = (float)LuaAPI.lua_tonumber(L, 3);
                    float angle = (float)LuaAPI.lua_tonumber(L, 4);
                    GameObject origin = (GameObject)translator.GetObject(L, 5, typeof(GameObject));
                    int amount = LuaAPI.xlua_tointeger(L, 6);
                    float limitLongestP = (float)LuaAPI.lua_tonumber(L, 7);
                    int max = LuaAPI.xlua_tointeger(L, 8);
                    LuaExtension.LuaEjectByAmount(ejector, dis, rand, angle, origin, amount, limitLongestP, max);
                    return 0;
                }
                // Six-value form keyed by two GameObjects, as in LuaEjectByNum. Only the order of
                // amount and limitLongestP differs.
                if (argc == 6 && translator.Assignable<GameObject>(L, 2) && translator.Assignable<GameObject>(L, 3) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 4) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 5) && LuaTypes.LUA_TNUMBER == LuaAPI.lua_type(L, 6))
                {
                    GameObject origin = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                    GameObject target = (GameObject)translator.GetObject(L, 3, typeof(GameObject));
                    int amount = LuaAPI.xlua_tointeger(L, 4);
                    float limitLongestP = (float)LuaAPI.lua_tonumber(L, 5);
                    int max = LuaAPI.xlua_tointeger(L, 6);
                    LuaExtension.LuaEjectByAmount(ejector, origin, target, amount, limitLongestP, max);
                    return 0;
                }
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return LuaAPI.luaL_error(L, "invalid arguments to Blocks.Core.ObjectEjector.LuaEjectByAmount!");
        }

        /// <summary>
        /// Fixed four-value form with no argc or type checks. lua_tonumber returns 0 for a missing
        /// or non-numeric slot, so ejector:LuaCollect(go) forwards dis 0 and duration 0 rather than
        /// raising 'invalid arguments' as Collect would.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_LuaCollect(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                float dis = (float)LuaAPI.lua_tonumber(L, 3);
                float duration = (float)LuaAPI.lua_tonumber(L, 4);
                LuaExtension.LuaCollect(ejector, go, dis, duration);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        /// <summary>
        /// Unchecked counterpart of CollectFixation. Slots 2 to 5 are read as go, dis, fixation and
        /// duration with no defaults, so an omitted duration becomes 0 rather than the 1 that
        /// CollectFixation substitutes.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_LuaCollectFixation(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                float dis = (float)LuaAPI.lua_tonumber(L, 3);
                GameObject fixation = (GameObject)translator.GetObject(L, 4, typeof(GameObject));
                float duration = (float)LuaAPI.lua_tonumber(L, 5);
                LuaExtension.LuaCollectFixation(ejector, go, dis, fixation, duration);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        /// <summary>
        /// Unchecked counterpart of CollectArea, reading area from slot 4. A missing duration
        /// reaches LuaExtension as 0.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_LuaCollectArea(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                float dis = (float)LuaAPI.lua_tonumber(L, 3);
                GameObject area = (GameObject)translator.GetObject(L, 4, typeof(GameObject));
                float duration = (float)LuaAPI.lua_tonumber(L, 5);
                LuaExtension.LuaCollectArea(ejector, go, dis, area, duration);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        /// <summary>
        /// Forwards to LuaExtension.LuaCollectExculde, reading slots the same way as LuaCollectArea
        /// with exclude at slot 4. There is no check, and no default for a missing duration.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _m_LuaCollectExculde(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                GameObject go = (GameObject)translator.GetObject(L, 2, typeof(GameObject));
                float dis = (float)LuaAPI.lua_tonumber(L, 3);
                GameObject exclude = (GameObject)translator.GetObject(L, 4, typeof(GameObject));
                float duration = (float)LuaAPI.lua_tonumber(L, 5);
                LuaExtension.LuaCollectExculde(ejector, go, dis, exclude, duration);
                return 0;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
        }

        /// <summary>
        /// Getters take the ejector at slot 1 and push one value. The return 1 after the try tells
        /// Lua there is a single result, and it is reached only when the push did not throw.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _g_get_allowRotate(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                LuaAPI.lua_pushboolean(L, ejector.allowRotate);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 1;
        }

        /// <summary>
        /// GameObject[] has no primitive Lua form, so the field goes through the translator's
        /// generic Push path.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _g_get_samples(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                translator.Push(L, ejector.samples);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 1;
        }

        /// <summary>
        /// Read through the translator like samples. Assignment goes through _s_set_weights,
        /// whereas LuaEjectSetWeights hands its int[] to LuaExtension instead of setting the field
        /// here.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _g_get_weights(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                translator.Push(L, ejector.weights);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 1;
        }

        /// <summary>
        /// objPools and objActives are arrays of GameObject lists, and objHeaps is a dictionary
        /// keyed by GameObject, as the setters' casts show. All three getters push the field as it
        /// stands through the translator.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _g_get_objPools(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                translator.Push(L, ejector.objPools);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 1;
        }

        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _g_get_objActives(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                translator.Push(L, ejector.objActives);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 1;
        }

        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _g_get_objHeaps(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                translator.Push(L, ejector.objHeaps);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 1;
        }

        /// <summary>
        /// Pushed as a Lua integer, matching the xlua_tointeger read in the matching setter.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _g_get_defaultMax(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                LuaAPI.xlua_pushinteger(L, ejector.defaultMax);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 1;
        }

        /// <summary>
        /// The float widens to a double for Lua without loss; assigning it back through the setter
        /// narrows it to float again.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _g_get_ejectDuration(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                LuaAPI.lua_pushnumber(L, ejector.ejectDuration);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 1;
        }

        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _g_get_ejectEase(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                // The translator pushes the DOTween Ease value as a boxed enum, matching what the
                // setter reads back with Get.
                translator.Push(L, ejector.ejectEase);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 1;
        }

        /// <summary>
        /// Setters read the new value from slot 2 and return no results. lua_toboolean follows Lua
        /// truth: only nil and false give false. So ejector.allowRotate = 0 turns the flag on.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _s_set_allowRotate(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                ejector.allowRotate = LuaAPI.lua_toboolean(L, 2);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 0;
        }

        /// <summary>
        /// Replaces the whole array with whatever the translator converts slot 2 into. Nothing is
        /// merged with the previous array.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _s_set_samples(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                ejector.samples = (GameObject[])translator.GetObject(L, 2, typeof(GameObject[]));
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 0;
        }

        /// <summary>
        /// Replaces the weights array with the converted slot 2 value. No length or content checks
        /// happen here.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _s_set_weights(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                ejector.weights = (int[])translator.GetObject(L, 2, typeof(int[]));
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 0;
        }

        /// <summary>
        /// Casts the translator result to List&lt;GameObject&gt;[]. A result of another type makes
        /// the cast throw, which the catch reports as a Lua error.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _s_set_objPools(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                ejector.objPools = (List<GameObject>[])translator.GetObject(L, 2, typeof(List<GameObject>[]));
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 0;
        }

        /// <summary>
        /// Same conversion as objPools, replacing objActives as a whole.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _s_set_objActives(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                ejector.objActives = (List<GameObject>[])translator.GetObject(L, 2, typeof(List<GameObject>[]));
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 0;
        }

        /// <summary>
        /// Slot 2 must convert to a Dictionary keyed by GameObject with List&lt;GameObject&gt;
        /// values. The field is replaced, not merged.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _s_set_objHeaps(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                ejector.objHeaps = (Dictionary<GameObject, List<GameObject>>)translator.GetObject(L, 2, typeof(Dictionary<GameObject, List<GameObject>>));
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 0;
        }

        /// <summary>
        /// Slot 2 is read without the LUA_TNUMBER check that the overloaded methods above apply.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _s_set_defaultMax(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                ejector.defaultMax = LuaAPI.xlua_tointeger(L, 2);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 0;
        }

        /// <summary>
        /// lua_tonumber returns 0 for a value it cannot convert. Assigning a string such as 'fast'
        /// therefore sets the duration to 0 instead of raising an error.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _s_set_ejectDuration(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                ejector.ejectDuration = (float)LuaAPI.lua_tonumber(L, 2);
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 0;
        }

        /// <summary>
        /// Converts slot 2 into a DG.Tweening.Ease through translator.Get, the counterpart of the
        /// getter's Push. The field changes only after that conversion returns without throwing.
        /// </summary>
        [MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
        private static int _s_set_ejectEase(IntPtr L)
        {
            try
            {
                ObjectTranslator translator = ObjectTranslatorPool.Instance.Find(L);
                Blocks.Core.ObjectEjector ejector = (Blocks.Core.ObjectEjector)translator.FastGetCSObj(L, 1);
                DG.Tweening.Ease ease;
                translator.Get(L, 2, out ease);
                ejector.ejectEase = ease;
            }
            catch (Exception e)
            {
                return LuaAPI.luaL_error(L, "c# exception:" + e);
            }
            return 0;
        }
    }
}
