/*
 * Bridges asset-check callbacks to Lua: it reads the script table of a LuaUIBehavior on the same
 * object and forwards each IAssetsCheckListener call to the Lua function of the same name, passing
 * the table as the first argument.
 */
using UnityEngine;
using XLua;

namespace Blocks
{
    public class LuaAssetsCheckBehavior : MonoBehaviour, IAssetsCheckListener
    {
        private LuaFunction m_WaittingUpdateFunc;
        private LuaFunction m_UpdateAssetsFunc;
        private LuaFunction m_DecompressFunc;
        private LuaFunction m_FinishedFunc;
        private Blocks.Lua.LuaUIBehavior behavior;
        private LuaTable table;
        private bool instanted;

        private void Awake()
        {
            instanted = false;
            behavior = GetComponent<Lua.LuaUIBehavior>();
        }

        /// <summary>
        /// Polls every frame until the table exists, then caches the four functions once; callbacks
        /// arriving earlier, or naming a function the table lacks, are dropped by the
        /// null-conditional calls.
        /// </summary>
        void Update()
        {
            if (instanted)
                return;
            if (behavior == null)
                return;
            table = behavior.GetScriptTable();
            if (table == null)
                return;
            m_WaittingUpdateFunc = table.Get<LuaFunction>("OnWaittingUpdate");
            m_UpdateAssetsFunc = table.Get<LuaFunction>("OnUpdateAssets");
            m_DecompressFunc = table.Get<LuaFunction>("OnDecompressFiles");
            m_FinishedFunc = table.Get<LuaFunction>("OnCheckFinished");
            instanted = true;
        }

        public void OnWaittingUpdate()
        {
            m_WaittingUpdateFunc?.Call(table);
        }

        public void OnUpdateAssets(string filename, float progress, string downloaded, string total, string speed)
        {
            m_UpdateAssetsFunc?.Call(table, filename, progress, downloaded, total, speed);
        }

        public void OnDecompressFiles(string fileName, float progress)
        {
            m_DecompressFunc?.Call(table, fileName, progress);
        }

        public void OnCheckFinished(AssetsCheckError error, string errorMsg)
        {
            // The error enum reaches Lua as its int value.
            m_FinishedFunc?.Call(table, (int)error, errorMsg);
        }

        private void OnDestroy()
        {
            m_WaittingUpdateFunc = null;
            m_UpdateAssetsFunc = null;
            m_DecompressFunc = null;
            m_FinishedFunc = null;
        }
    }
}
