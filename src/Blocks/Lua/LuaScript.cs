/*
 * Turns Unity message methods (start, update, trigger, collision, gizmo and mouse callbacks) into
 * calls on functions of a Lua table. The base class's Instance must run first: its BingingFields
 * call caches OnCreate, OnDestroy, OnEnable and OnDisable from scriptEnv, and BindingChildren
 * exposes this component and its gameObject. OnCreate then fills the behaviours dictionary from
 * behaviourMask. Each message handler returns early unless NeedBehaviour is set, and
 * InvokeBehaviour calls the cached Lua function with scriptEnv first, followed by message-specific
 * values. For enter events the other object's Lua table is resolved, so Lua receives a peer table
 * rather than only a collider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using XLua;

namespace Blocks.Lua
{
    public class LuaScript : LuaSerializableObject, ILuaBehaviour
    {

        /// <summary>
        /// Flags enum where each callback occupies one bit, so behaviourMask can select any
        /// combination. All is -1 (every bit set) and passes every mask test; None selects nothing.
        /// Example: Start | Update = 2 + 524288 = 524290.
        /// </summary>
        public enum LuaBehaviourType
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
            OnMouseUpAsButton = 1 << 26
        }

        /// <summary>
        /// Feeds the base class's single flag; when false, the base clones the script table through
        /// its Lua Instantiate function so this component gets its own table.
        /// </summary>
        public bool Single;
        /// <summary>
        /// Gates the behaviour lookup in OnCreate and every Unity callback below; when false, only
        /// the four cached lifecycle functions can run.
        /// </summary>
        public bool NeedBehaviour;
        /// <summary>
        /// Bits set here decide which Lua functions OnCreate looks up and which callbacks
        /// InvokeBehaviour lets through.
        /// </summary>
        public LuaBehaviourType behaviourMask;

        public override string luaScript
        {
            // Always the same constant, whatever the instance.
            get { return "LuaScript"; }
        }

        internal override bool single => Single;
        internal override bool needBehaviour => NeedBehaviour;
        
        //Runtime Object
        private Dictionary<LuaBehaviourType, LuaFunction> behaviours = new Dictionary<LuaBehaviourType, LuaFunction>();

        /// <summary>
        /// Cached from scriptEnv in BingingFields and null when the Lua table defines no such
        /// function; in that case the matching public method does nothing.
        /// </summary>
        private  LuaFunction onCreate;
        private  LuaFunction onDestroy;
        private  LuaFunction onEnable;
        private  LuaFunction onDisable;

        #region runtime method

        /// <summary>
        /// Runs after the base has bound properties and fields into scriptEnv, so the functions
        /// read here come from the final, possibly instantiated, table.
        /// </summary>
        internal override void BingingFields()
        {
            base.BingingFields();
            onCreate = scriptEnv.Get<LuaFunction>("OnCreate");
            onDestroy = scriptEnv.Get<LuaFunction>("OnDestroy");
            onEnable = scriptEnv.Get<LuaFunction>("OnEnable");
            onDisable = scriptEnv.Get<LuaFunction>("OnDisable");
        }

        /// <summary>
        /// Must run after Instance has set up scriptEnv, since both the behaviour lookup and
        /// onCreate read it. The loop scans bits 0 to 26, Awake through OnMouseUpAsButton. The
        /// first function found for a type is kept; a later call will not replace an existing
        /// entry.
        /// </summary>
        public void OnCreate()
        {
            if (needBehaviour)
            {
                //Binding behavior function
                for (int i = 0; i <= 26; i++)
                {
                    int mask = 1 << i;
                    // Skips bits not set in behaviourMask; with All (-1) every bit passes.
                    if (((int)behaviourMask & mask) != mask) continue;
                    LuaBehaviourType type = (LuaBehaviourType)mask;
                    // type.ToString() gives the enum member name, so the Lua table must hold a
                    // function with exactly that name; for example, bit 19 looks up "Update".
                    LuaFunction func = scriptEnv.Get<LuaFunction>(type.ToString());
                    if (func != null && !behaviours.ContainsKey(type))
                    {
                        behaviours.Add(type, func);
                    }
                }
            }

            // Lua functions are called with scriptEnv as the first argument, so the Lua side
            // receives it as self.
            if (onCreate != null) onCreate.Call(scriptEnv);
        }

        public void OnDestroy()
        {
            if (onDestroy != null) onDestroy.Call(scriptEnv);
        }

        public void OnEnable()
        {
            if (onEnable != null) onEnable.Call(scriptEnv);
        }

        public void OnDisable()
        {
            if (onDisable != null) onDisable.Call(scriptEnv);
        }

        /// <summary>
        /// Adds to what the base binds (child and group tables): "userdata" refers to this
        /// component and "gameObject" to its GameObject.
        /// </summary>
        internal override void BindingChildren()
        {
            base.BindingChildren();
            scriptEnv.Set("userdata", this);
            scriptEnv.Set("gameObject", gameObject);
        }

        void Awake()
        {
        }


        /// <summary>
        /// Requires needBehaviour and every bit of type set in behaviourMask, then looks the
        /// function up; types OnCreate never registered are skipped without error. The arguments
        /// become scriptEnv followed by the given values; for example, (table, tag) is passed as
        /// [scriptEnv, table, tag].
        /// </summary>
        void InvokeBehaviour(LuaBehaviourType type, params object[] objects)
        {
            if (!needBehaviour) return;
            int mask = (int) type;
            if ((mask & (int) behaviourMask) != mask) return;
            LuaFunction func = null;
            if (behaviours.TryGetValue(type, out func))
            {
                if (func != null)
                {
                    // One extra slot at index 0 holds scriptEnv; objects are copied starting at
                    // index 1.
                    var args = new object[objects.Length + 1];
                    args[0] = scriptEnv;
                    objects.CopyTo(args, 1);
                    func.Call(args);
                }
            }
        }
        
        void Start()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.Start);
        }

        void Update()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.Update);
        }

        /// <summary>
        /// Resolves a Lua table for the other collider in three steps: a LuaBehaviour on it, then a
        /// LuaScript on it, then a LuaScript on its parent. If none is found, Lua gets nil for the
        /// table. The handler receives (self, table, tag).
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            if (!needBehaviour) return;
            LuaTable table = null;

            LuaBehaviour luaBehaviour = other.GetComponent<LuaBehaviour>();
            if (luaBehaviour != null)
            {
                table = luaBehaviour.GetLuaTable();
            }
            else
            {
                LuaScript luaScript = other.GetComponent<LuaScript>();
                if (luaScript != null)
                {
                    table = luaScript.GetScriptTable();
                }
                else
                {
                    // transform.parent is null for a root object, which then gives a nil table.
                    luaScript = other.transform.parent?.GetComponent<LuaScript>();
                    if (luaScript != null)
                    {
                        table = luaScript.GetScriptTable();
                    }
                }
            }
            // Unlike the 2D trigger and the collision versions, no instance ID is passed here.
            InvokeBehaviour(LuaBehaviourType.OnTriggerEnter, table, other.tag);
        }
        void OnTriggerStay(Collider other)
        {
            if (!needBehaviour) return;
            // Stay and exit callbacks pass the Collider itself rather than a resolved table.
            InvokeBehaviour(LuaBehaviourType.OnTriggerStay, other);
        }
        void OnTriggerExit(Collider other)
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnTriggerExit, other);
        }

        // For 2D
        void OnTriggerEnter2D(Collider2D collision)
        {
            // Uses the same three-step table lookup as OnTriggerEnter; Lua receives (self, table,
            // tag, instance ID of the other transform).
            if (!needBehaviour) return;
            LuaTable table = null;
            LuaBehaviour luaBehaviour = collision.GetComponent<LuaBehaviour>();
            if (luaBehaviour != null)
            {
                table = luaBehaviour.GetLuaTable();
            }
            else
            {
                LuaScript luaScript = collision.GetComponent<LuaScript>();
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
            InvokeBehaviour(LuaBehaviourType.OnTriggerEnter2D, table, collision.transform.tag,
                collision.transform.GetInstanceID());
        }
        void OnTriggerStay2D(Collider2D collision)
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnTriggerStay2D, collision);
        }
        void OnTriggerExit2D(Collider2D collision)
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnTriggerExit2D, collision);
        }

        /// <summary>
        /// collision.transform is the Transform of the object that was hit, so the lookup and the
        /// tag and instance ID passed to Lua all describe the other object.
        /// </summary>
        void OnCollisionEnter(Collision collision)
        {
            if (!needBehaviour) return;
            LuaTable table = null;
            LuaBehaviour luaBehaviour = collision.transform.GetComponent<LuaBehaviour>();
            if (luaBehaviour != null)
            {
                table = luaBehaviour.GetLuaTable();
            }
            else
            {
                LuaScript luaScript = collision.transform.GetComponent<LuaScript>();
                if (luaScript != null)
                {
                    table = luaScript.GetScriptTable();
                }
                else
                {
                    // Same root-object rule as the trigger lookup: no parent gives a nil table.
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
            if (!needBehaviour) return;
            // Stay and exit pass the raw Collision object.
            InvokeBehaviour(LuaBehaviourType.OnCollisionStay, collision);
        }
        void OnCollisionExit(Collision collision)
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnCollisionExit, collision);
        }

        // For 2D
        void OnCollisionEnter2D(Collision2D collision)
        {
            if (!needBehaviour) return;
            LuaTable table = null;
            LuaBehaviour luaBehaviour = collision.transform.GetComponent<LuaBehaviour>();
            if (luaBehaviour != null)
            {
                table = luaBehaviour.GetLuaTable();
            }
            else
            {
                LuaScript luaScript = collision.transform.GetComponent<LuaScript>();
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
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnCollisionStay2D, collision);
        }
        void OnCollisionExit2D(Collision2D collision)
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnCollisionExit2D, collision);
        }

        /// <summary>
        /// Gizmo callbacks pass only self to Lua.
        /// </summary>
        void OnDrawGizmos()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnDrawGizmos);
        }

        void OnDrawGizmosSelected()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnDrawGizmosSelected);
        }

        /// <summary>
        /// Every mouse callback passes one boolean telling Lua whether the pointer is over an
        /// object handled by EventSystem.current, so an active EventSystem must exist when these
        /// fire.
        /// </summary>
        void OnMouseEnter()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnMouseEnter, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseExit()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnMouseExit, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseUp()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnMouseUp, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseDown()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnMouseDown, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseOver()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnMouseOver, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseDrag()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnMouseDrag, EventSystem.current.IsPointerOverGameObject());
        }

        void OnMouseUpAsButton()
        {
            if (!needBehaviour) return;
            InvokeBehaviour(LuaBehaviourType.OnMouseUpAsButton, EventSystem.current.IsPointerOverGameObject());
        }

        #endregion
    }


}
