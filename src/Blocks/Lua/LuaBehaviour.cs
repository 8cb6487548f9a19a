/*
 * Forwards Unity messages on a GameObject to functions in a Lua table. The table comes from a
 * LuaSerializableObject, which is awaited until its table exists, or from the module named by
 * luaScript. LuaMain.I requires that module and, unless singleInstance is set, turns it into a
 * table of its own through NewTable. Each message enabled in behaviourMask is then looked up in
 * the table by its enum name and cached. Each Unity handler calls the cached function with the
 * table first; a message that arrives before setup ends or has no Lua function does nothing.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XLua;
using UnityEngine.EventSystems;
using Blocks.Core;

namespace Blocks.Lua
{
    [LuaCallCSharp(GenFlag.No)]
    public class LuaBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Bit flags for behaviourMask: each message owns one bit from 0 to 26, and All sets every
        /// bit. Each member name must match the Lua function name looked up for it.
        /// </summary>
        public enum LuaBehaviourType : int
        {
            None = 0,
            All = -1,
            Awake = 1 << 0,
            Start = 1 << 1,
            OnEnable = 1 << 2,
            OnDisable = 1 << 3,
            OnDestroy = 1 << 4,

            OnTriggerEnter = 1 << 5,
            OnTriggerStay = 1 << 6,
            OnTriggerExit = 1 << 7,
            OnTriggerEnter2D = 1 << 8,
            OnTriggerStay2D = 1 << 9,
            OnTriggerExit2D = 1 << 10,
            OnCollisionEnter = 1 << 11,
            OnCollisionStay = 1 << 12,
            OnCollisionExit = 1 << 13,
            OnCollisionEnter2D = 1 << 14,
            OnCollisionStay2D = 1 << 15,
            OnCollisionExit2D = 1 << 16,

            OnDrawGizmos = 1 << 17,
            OnDrawGizmosSelected = 1 << 18,

            Update = 1 << 19,

            OnMouseDown = 1 << 20,
            OnMouseUp = 1 << 21,
            OnMouseEnter = 1 << 22,
            OnMouseExit = 1 << 23,
            OnMouseOver = 1 << 24,
            OnMouseDrag = 1 << 25,
            OnMouseUpAsButton = 1 << 26,
        }

        public LuaSerializableObject serializableObject;
        public string luaScript;
        public bool singleInstance; //是否共用环境表
        /// <summary>
        /// Lua functions found for enabled messages, filled once in IAwake; a message with no entry
        /// here is never called.
        /// </summary>
        Dictionary<LuaBehaviourType, LuaFunction> behaviours = new Dictionary<LuaBehaviourType, LuaFunction>();
        public LuaBehaviourType behaviourMask;

        /// <summary>
        /// Set only on the luaScript path; while it is null, the serializable object's table is
        /// read again on every access.
        /// </summary>
        private LuaTable m_ScriptEnv;
        private LuaTable scriptEnv
        {
            get
            {
                if (m_ScriptEnv != null)
                {
                    return m_ScriptEnv;
                }
                else if (serializableObject != null)
                {
                    return serializableObject.GetScriptTable();
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the table that the Lua functions receive as their first argument, or null before
        /// one is known.
        /// </summary>
        public LuaTable GetLuaTable()
        {
            return scriptEnv;
        }

        void Awake()
        {
            // Setup runs as a coroutine on CoroutineManager.I rather than on this component. On
            // the luaScript path nothing yields, so setup finishes inside Awake. On the
            // serializable path it waits, and Start, OnEnable or Update calls that come first find
            // no function and are skipped.
            CoroutineManager.I
            .StartCoroutine(IAwake());
        }

        IEnumerator IAwake()
        {
            if (serializableObject == null)
            {
                // With neither a serializable object nor a script name there is no table, and no
                // message is ever forwarded.
                if (string.IsNullOrEmpty(luaScript)) { yield break; }
                m_ScriptEnv = LuaMain.I.RequireTable(luaScript);
                // A module that gives no table also ends setup, leaving every message unforwarded.
                if (scriptEnv == null) { yield break; }
                // When singleInstance is set, the table RequireTable returns is used directly;
                // otherwise each component gets the new table NewTable builds from it.
                if (!singleInstance)
                {
                    m_ScriptEnv = LuaMain.I.NewTable(scriptEnv);
                }
            }
            else
            {
                // WaitUntil checks its condition once per frame, so the lookup below starts on a
                // later frame.
                yield return new WaitUntil(() => { return serializableObject.GetScriptTable() != null; });
            }
            // Walks bits 0 to 26. For example idx 19 gives bit 524288, which is Update and is
            // looked up in Lua as "Update". Only bits set in the mask are looked up, and a
            // function already cached is kept.
            for (int idx = 0, bit = 1 << idx; idx <= 26; idx++, bit = 1 << idx)
            {
                if ((behaviourMask & (LuaBehaviourType)bit) == (LuaBehaviourType)bit)
                {
                    var t = (LuaBehaviourType)bit;
                    var luaFun = scriptEnv.Get<LuaFunction>(t.ToString());
                    if (luaFun != null && !behaviours.ContainsKey(t))
                    {
                        behaviours.Add(t, luaFun);
                    }
                }
            }
            InvokeBehaviour(LuaBehaviourType.Awake);
        }

        void InvokeBehaviour(LuaBehaviourType type, params object[] objects)
        {
            int iType = (int)type;
            // A message runs only when its whole bit is in the mask. For example a mask of
            // Awake|Update skips Start, because 2 & mask is 0.
            if ((iType & (int)behaviourMask) != iType)
            {
                return;
            }
            LuaFunction f = null;
            if (behaviours.TryGetValue(type, out f) && f != null)
            {
                // The script table is passed first, so Lua handlers get it as self, then the
                // message's arguments.
                var args = new object[objects.Length + 1];
                args[0] = scriptEnv;
                objects.CopyTo(args, 1);
                f.Call(args);
            }
        }

        void Start()
        {
            InvokeBehaviour(LuaBehaviourType.Start);
        }

        void OnEnable()
        {
            InvokeBehaviour(LuaBehaviourType.OnEnable);
        }

        void OnDisable()
        {
            InvokeBehaviour(LuaBehaviourType.OnDisable);
        }

        void OnDestroy()
        {
            InvokeBehaviour(LuaBehaviourType.OnDestroy);
        }

        void Update()
        {
            InvokeBehaviour(LuaBehaviourType.Update);
        }

        /// <summary>
        /// The other collider's table is searched on its LuaBehaviour, then on its LuaScript, then
        /// on a LuaScript of its parent. When none is found, Lua gets nil, followed by the tag.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            LuaTable table = null;
            var luaBe = other.GetComponent<LuaBehaviour>();
            if (luaBe != null)
            {
                table = luaBe.GetLuaTable();
            }
            else
            {
                var luaScript = other.GetComponent<LuaScript>();
                if (luaScript != null)
                {
                    table = luaScript.GetScriptTable();
                }
                else
                {
                    // A collider with no parent transform gives a nil table.
                    luaScript = other.transform.parent?.GetComponent<LuaScript>();
                    if (luaScript != null)
                    {
                        table = luaScript.GetScriptTable();
                    }
                }
            }
            InvokeBehaviour(LuaBehaviourType.OnTriggerEnter, table, other.tag);
        }

        /// <summary>
        /// Stay and exit messages pass the Unity collider itself instead of a table.
        /// </summary>
        void OnTriggerStay(Collider other)
        {
            InvokeBehaviour(LuaBehaviourType.OnTriggerStay, other);
        }

        void OnTriggerExit(Collider other)
        {
            InvokeBehaviour(LuaBehaviourType.OnTriggerExit, other);
        }

        void OnTriggerEnter2D(Collider2D collision)
        {
            LuaTable table = null;
            var luaBe = collision.GetComponent<LuaBehaviour>();
            if (luaBe != null)
            {
                table = luaBe.GetLuaTable();
            }
            else
            {
                var luaScript = collision.GetComponent<LuaScript>();
                if (luaScript != null)
                {
                    table = luaScript.GetScriptTable();
                }
                else
                {
                    luaScript = collision.transform.parent?.GetComponent<LuaScript>();
                    if (luaScript != null)
                    {
                        table = luaScript.GetScriptTable();
                    }
                }
            }
            // The 2D trigger and collision enter messages also pass the other transform's instance
            // ID.
            InvokeBehaviour(LuaBehaviourType.OnTriggerEnter2D, table, collision.transform.tag, collision.transform.GetInstanceID());
        }

        void OnTriggerStay2D(Collider2D collision)
        {
            InvokeBehaviour(LuaBehaviourType.OnTriggerStay2D, collision);
        }

        void OnTriggerExit2D(Collider2D collision)
        {
            InvokeBehaviour(LuaBehaviourType.OnTriggerExit2D, collision);
        }

        void OnCollisionEnter(Collision collision)
        {
            LuaTable table = null;
            // Collision.transform is the other object's transform, so this lookup mirrors the
            // trigger case.
            var luaBe = collision.transform.GetComponent<LuaBehaviour>();
            if (luaBe != null)
            {
                table = luaBe.GetLuaTable();
            }
            else
            {
                var luaScript = collision.transform.GetComponent<LuaScript>();
                if (luaScript != null)
                {
                    table = luaScript.GetScriptTable();
                }
                else
                {
                    luaScript = collision.transform.parent?.GetComponent<LuaScript>();
                    if (luaScript != null)
                    {
                        table = luaScript.GetScriptTable();
                    }
                }
            }
            InvokeBehaviour(LuaBehaviourType.OnCollisionEnter, table, collision.transform.tag, collision.transform.GetInstanceID());
        }

        void OnCollisionStay(Collision collision)
        {
            InvokeBehaviour(LuaBehaviourType.OnCollisionStay, collision);
        }

        void OnCollisionExit(Collision collision)
        {
            InvokeBehaviour(LuaBehaviourType.OnCollisionExit, collision);
        }

        void OnCollisionEnter2D(Collision2D collision)
        {
            LuaTable table = null;
            var luaBe = collision.transform.GetComponent<LuaBehaviour>();
            if (luaBe != null)
            {
                table = luaBe.GetLuaTable();
            }
            else
            {
                var luaScript = collision.transform.GetComponent<LuaScript>();
                if (luaScript != null)
                {
                    table = luaScript.GetScriptTable();
                }
                else
                {
                    luaScript = collision.transform.parent?.GetComponent<LuaScript>();
                    if (luaScript != null)
                    {
                        table = luaScript.GetScriptTable();
                    }
                }
            }
            InvokeBehaviour(LuaBehaviourType.OnCollisionEnter2D, table, collision.transform.tag, collision.transform.GetInstanceID());
        }

        void OnCollisionStay2D(Collision2D collision)
        {
            InvokeBehaviour(LuaBehaviourType.OnCollisionStay2D, collision);
        }

        void OnCollisionExit2D(Collision2D collision)
        {
            InvokeBehaviour(LuaBehaviourType.OnCollisionExit2D, collision);
        }

        void OnDrawGizmos()
        {
            InvokeBehaviour(LuaBehaviourType.OnDrawGizmos);
        }

        void OnDrawGizmosSelected()
        {
            InvokeBehaviour(LuaBehaviourType.OnDrawGizmosSelected);
        }

        void OnMouseEnter()
        {
            // Lua receives whether the pointer is over a UI object of the current EventSystem;
            // every mouse message passes this same check.
            InvokeBehaviour(LuaBehaviourType.OnMouseEnter, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseExit()
        {
            InvokeBehaviour(LuaBehaviourType.OnMouseExit, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseUp()
        {
            InvokeBehaviour(LuaBehaviourType.OnMouseUp, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseDown()
        {
            InvokeBehaviour(LuaBehaviourType.OnMouseDown, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseOver()
        {
            InvokeBehaviour(LuaBehaviourType.OnMouseOver, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseDrag()
        {
            InvokeBehaviour(LuaBehaviourType.OnMouseDrag, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseUpAsButton()
        {
            InvokeBehaviour(LuaBehaviourType.OnMouseUpAsButton, EventSystem.current.IsPointerOverGameObject());
        }
    }

}
