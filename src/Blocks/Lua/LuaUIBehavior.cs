/*
 * Base for Lua-driven UI layers. After Instance builds the table, BingingFields caches four Lua
 * lifecycle functions. OnCreate, OnOpen, OnClose and OnDestroy each call the layer's own function
 * with scriptEnv as self, then recurse into each LuaUIBehavior child. SetIntent supplies the table
 * handed to OnOpen, and scroll contents bound as fields get a factory that clones list elements
 * and initialises their Lua tables.
 */
using System;
using Blocks.UI;
using UnityEngine;
using XLua;

namespace Blocks.Lua
{
    public abstract class LuaUIBehavior : LuaSerializableObject, IUIBehaviour
    {
        private LuaFunction onCreate;
        private LuaFunction onOpen;
        private LuaFunction onClose;
        private LuaFunction onDestroy;

        /// <summary>
        /// Passed as the second argument of OnOpen for this layer only; each child is opened with
        /// its own intent.
        /// </summary>
        private LuaTable intentTable;

        private bool isDestroyed = false;

        public void SetIntent(LuaTable table)
        {
            intentTable = table;
        }

        internal override void BingingFields()
        {
            base.BingingFields();
            onCreate = scriptEnv.Get<LuaFunction>("OnCreate");
            onOpen = scriptEnv.Get<LuaFunction>("OnOpen");
            onClose = scriptEnv.Get<LuaFunction>("OnClose");
            onDestroy = scriptEnv.Get<LuaFunction>("OnDestroy");
        }

        /// <summary>
        /// For a ScrollContent field, installs an element factory. It clones the sample, instances
        /// the clone from the sample's table, so its Instantiate function yields a separate table,
        /// and then calls OnCreate. A sample without a LuaUIBehavior yields null.
        /// </summary>
        internal override void BindingField(LuaTable t, SerializableField field)
        {
            base.BindingField(t, field);
            if (field.obj is ScrollContent)
            {
                (field.obj as ScrollContent).OnInstanceElement =
                    (UnityEngine.RectTransform sample) =>
                    {
                        var layer = sample.GetComponent<LuaUIBehavior>();
                        if (layer == null) return null;
                        var go = UnityEngine.Object.Instantiate<RectTransform>(sample);
                        var newLayer = go.GetComponent<LuaUIBehavior>();
                        newLayer.Instance(layer.GetScriptTable());
                        newLayer.OnCreate();//相当于 mono 的 Awake 函数， 主要是 做动态类的 初始化功能 
                        return go;
                    };
            }
        }

        
        public void OnCreate()
        {
            if (onCreate != null) onCreate.Call(scriptEnv);

            ForeachChildren((child) =>
            {
                if (child is LuaUIBehavior)
                {
                    (child as LuaUIBehavior).OnCreate();
                }
            });
        }

        public void OnOpen()
        {
            if (onOpen != null)
                onOpen.Call(scriptEnv, intentTable);

            ForeachChildren((child) =>
            {
                if (child is LuaUIBehavior)
                {
                    (child as LuaUIBehavior).OnOpen();
                }
            });
        }

        public void OnClose()
        {
            if (onClose != null)
                onClose.Call(scriptEnv);

            ForeachChildren((child) =>
            {
                if (child is LuaUIBehavior)
                {
                    (child as LuaUIBehavior).OnClose();
                }
            });
        }

        public void OnDestroy()
        {
            // Repeated destroy calls are ignored. The flag is set only after the whole tree has
            // finished, so an InvalidOperationException leaves it false and is logged as a warning
            // instead of propagating.
            if (isDestroyed) return;
            try
            {
                if (onDestroy != null)
                    onDestroy.Call(scriptEnv);

                ForeachChildren((child) =>
                {
                    if (child is LuaUIBehavior)
                    {
                        (child as LuaUIBehavior).OnDestroy();
                    }
                });
                isDestroyed = true;
            }
            catch (InvalidOperationException ioe)
            {
                Debug.LogWarning(ioe.Message);
            }

        }
        
        /// <summary>
        /// Hides the object first; with destroy set, the GameObject is then destroyed as well.
        /// </summary>
        public void Close(bool destroy = false)
        {
            gameObject.SetActive(false);
            if (destroy)
            {
                Destroy(gameObject);
            }
        }
    }
}
