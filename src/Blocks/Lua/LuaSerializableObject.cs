/*
 * Base class that turns serialized data into a live Lua table and wires scene objects into it.
 * Instance builds scriptEnv once, from a passed table, the stored script text or a required
 * mediator module, and may clone it through the table's Instantiate function. It then binds
 * properties, fields and field arrays, instances the Lua children visited by ForeachChildren, and
 * finally stores child and group tables into scriptEnv. Children are instanced before
 * BindingChildren runs, so the tables stored for them are already built. The initiated flag turns
 * repeated Instance calls into no-ops; CopyInstance clears it on a fresh copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XLua;

namespace Blocks.Lua
{
    public abstract class LuaSerializableObject : SerializableObject
    {
        /// <summary>
        /// Subclasses supply a fixed name here.
        /// </summary>
        [HideInInspector]
        //return lua script name
        public abstract string luaScript { get; }

        /// <summary>
        /// Dotted module path; when set, it both renames the script in GetScriptName and replaces
        /// the table built from m_ScriptDump through RequireTable.
        /// </summary>
        [HideInInspector]
        public string mediator;

        /// <summary>
        /// Lua source run by initScriptEnv when no table was supplied; its result must be a table.
        /// SetScriptDump replaces it.
        /// </summary>
        [HideInInspector]
        [SerializeField]
        private string m_ScriptDump; //Lua script content

        [HideInInspector]
        public string currentScriptName;

        /// <summary>
        /// When true, the table from the script or mediator is used as-is; when false, it is cloned
        /// through its Instantiate function.
        /// </summary>
        internal abstract bool single { get; }
        internal abstract bool needBehaviour { get; }

        public List<LuaProperty> properties = new List<LuaProperty>();

        /// <summary>
        /// Set at the start of Instance, so a second call returns at once even if the first failed
        /// to build a table.
        /// </summary>
        private bool initiated;
        /// <summary>
        /// The table every binding writes into; null until Instance runs, and it stays null if the
        /// script yields no table.
        /// </summary>
        protected LuaTable scriptEnv;

        public LuaTable GetScriptTable()
        {
            return scriptEnv;
        }

        /// <summary>
        /// Lets subclasses append a suffix to names derived from mediator.
        /// </summary>
        internal virtual string GetScriptSuffix()
        {
            return "";
        }

        /// <summary>
        /// Without a mediator, returns the object's name. With one, it takes the last dotted
        /// segment, trims it, appends the suffix and removes every "Mediator"; for example,
        /// "ui.login.LoginMediator" becomes "Login" when the suffix is empty.
        /// </summary>
        public string GetScriptName()
        {
            string _name = name;
            if (!string.IsNullOrEmpty(mediator))
            {
                var values = mediator.Split('.');
                _name = values[values.Length - 1].Trim() + GetScriptSuffix();
                _name = _name.Replace("Mediator", "");
            }

            return _name;
        }

        public void SetScriptDump(string content)
        {
            m_ScriptDump = content;
        }

        /// <summary>
        /// A non-null srcTable becomes scriptEnv directly, which sends initScriptEnv down its else
        /// branch, so the instance gets a table produced from srcTable's Instantiate function.
        /// </summary>
        public void Instance(LuaTable srcTable = null)//这个 srcTable 传进来的是 Lua界面的Table
        {
            if (initiated) return;
            initiated = true;
            if(srcTable!=null)
                scriptEnv = srcTable;
            
            initScriptEnv();

            ForeachChildren((child) =>
            {
                if (child is LuaSerializableObject)
                {
                    (child as LuaSerializableObject).Instance();
                }
            });
            BindingChildren();
        }

        //从 lua script 中获取到 当前类绑定的 Script  table， 通过script table can 获取想字段 和 属性 以及  函数方法
        protected void initScriptEnv()
        {
            //从 LuaScript 中获取到 当前类绑定的 Script  table
            if (scriptEnv == null)
            {
                // Runs the stored source through LuaMain.I; if that yields no table, an error is
                // logged and nothing is bound.
                scriptEnv = LuaMain.I.DoString(m_ScriptDump);
                if (scriptEnv == null)
                {
                    Debug.LogError("ViewTable is null");
                    return;
                }

                // When the mediator module resolves to a table, it replaces the table just
                // produced by m_ScriptDump, though the dump still runs first.
                if (!string.IsNullOrEmpty(mediator))
                {
                    var scriptTable = LuaMain.I.RequireTable(mediator);
                    if (scriptTable != null)
                    {
                        scriptEnv = scriptTable;
                    }
                }

                //每次类初始化的时候 ， 都会 调用 目标对象的 一个 Instantiate 函数， 参数是 GetScriptTable ， 返回一个新对象， 新对象的绑定的脚本就
                //是这个 目标脚本 ，这样 每个类的实例就对立开来了， 独立的内存空间
                //相当于 TableTemplate 作为父亲，每次这个函数调用的时候，都会返回一个新对象
                if (!single)//非单脚本
                {
                    // Instantiate is called with the template as its only argument. Only a single
                    // return value is accepted, and a non-table result becomes null through the as
                    // cast.
                    var instantiate = scriptEnv.Get<LuaFunction>("Instantiate");
                    if (instantiate != null)
                    {
                        var ret = instantiate.Call(scriptEnv);
                        if (ret.Length == 1)
                        {
                            scriptEnv = ret[0] as LuaTable;
                        }
                    }
                }
            }
            else//初始化的时候 不仅返回新的 table 还讲 母 table 的界面表数据 传入进去
            {
                // With a supplied table, Instantiate runs whatever single says; if the table has
                // no Instantiate function, the supplied table itself is shared.
                var instantiate = scriptEnv.Get<LuaFunction>("Instantiate");
                if (instantiate != null)
                {
                    var ret = instantiate.Call(scriptEnv);
                    if (ret.Length == 1)
                    {
                        scriptEnv = ret[0] as LuaTable;
                    }
                }
            }
            BingingFields();
        }
        
        /// <summary>
        /// Binds properties first, then fields, then field arrays. A field is bound only when
        /// scriptEnv already holds a sub-table under the field's name; other names are skipped.
        /// </summary>
        internal virtual void BingingFields()
        {
            //Binding properties on script
            for (int i = 0; i < properties.Count; i++)
            {
                properties[i].BingingProperty(ref scriptEnv);
            }
            
            //Binding Fields on script
            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                var child = scriptEnv.Get<LuaTable>(field.name);
                if (child != null)
                {
                    BindingField(child, field);
                }
            }

            //Binding FieldsArray on script
            for (int i = 0; i < fieldArrays.Length; i++)
            {
                var fieldArray = fieldArrays[i];
                var child = scriptEnv.Get<LuaTable>(fieldArray.name);
                if (child != null)
                {
                    for (int k = 0; k < fieldArray.fields.Count; k++)
                    {
                        var field = fieldArray.fields[k];
                        // Lua arrays start at 1, so C# index k maps to key k + 1; for example, the
                        // first field goes to child[1].
                        var key = k + 1;
                        var kchild = child.Get<int, LuaTable>(key);
                        if (kchild != null)
                        {
                            BindingField(kchild, field);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Always writes "userdata". It writes "gameObject" for a GameObject, or for a Component's
        /// owner. Any other object still gets userdata but logs an error.
        /// </summary>
        internal virtual void BindingField(LuaTable t, SerializableField field)
        {
            t.Set("userdata", field.obj);
            if (field.obj is GameObject)
            {
                t.Set("gameObject", field.obj as GameObject);
            }
            else if (field.obj is Component)
            {
                t.Set("gameObject", (field.obj as Component).gameObject);
            }
            else
            {
                Debug.LogError("Object " + field.name + "is not a Component or GameObject");
            }
        }

        /// <summary>
        /// Each Lua child is stored under its object name, so two children with the same name leave
        /// only the later one's table.
        /// </summary>
        internal virtual void BindingChildren()
        {

            if (children != null)
            {
                //Binding children on script
                for (int i = 0; i < children.Length; i++)
                {
                    var child = children[i];
                    if (child is LuaSerializableObject)
                    {
                        var luaSerializableObject = child as LuaSerializableObject;
                        scriptEnv.Set(luaSerializableObject.name, luaSerializableObject.GetScriptTable());
                    }
                }
            }

            //Binding groups on script
            if (groups != null)
            {
                for (int i = 0; i < groups.Length; i++)
                {
                    var group = groups[i];
                    //将集合绑定到一个叫做 Group 的字段
                    var table = scriptEnv.Get<LuaTable>(group.groupName);
                    //脚本上的分组集合 必须存在，才处理
                    if (table == null) continue;
                    // idx counts only Lua children, so the Lua array stays dense from 1 when other
                    // children are mixed in; for example, children [Lua, other, Lua] fill keys 1
                    // and 2.
                    int idx = 0;
                    for (int k = 0; k < group.children.Length; k++)
                    {
                        var child = group.children[k];
                        if (child is LuaSerializableObject)
                        {
                            var luaSerializableObject = child as LuaSerializableObject;
                            idx++;
                            table.Set(idx, luaSerializableObject.GetScriptTable());
                        }
                    }
                }
            }
        }
        
         /// <summary>
         /// Clones this GameObject under the same parent and resets its local position, rotation
         /// and scale. It then clears the clone's initiated flag and calls Instance with no source
         /// table, so the clone builds its table from its own serialized script. Returns null if
         /// the clone has no LuaSerializableObject.
         /// </summary>
         public LuaTable CopyInstance()
        {
               
            var go = UnityEngine.Object.Instantiate(gameObject, transform.parent);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            var layer = go.GetComponent<LuaSerializableObject>();
            if (layer == null) return null;
            layer.initiated = false;
            layer.Instance(); //相当于 mono 的 Awake 函数， 主要是 做动态类的 初始化功能 
            return layer.GetScriptTable();
        }
    }

}
