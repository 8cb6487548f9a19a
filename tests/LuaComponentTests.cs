// The Lua components from the start: Example.Scene.Create boots the game (no ping) and launches its
// Lua main module LobbyMain from the test's game folder (Resources load types), which works with views
// and objects from plain-form prefabs. The asset site (for the asset check) is AssetsTestHost's.
using System;
using System.IO;
using System.Linq;
using Blocks.Lua;
using PaperPlaneTools;
using UnityEngine;
using XLua;
using Xunit;

namespace Blocks.Tests
{
    public class LuaComponentTests : AssetsTestHost
    {
        /// <summary>
        /// Saved because the constructor moves the process's current directory into Dir, and
        /// Dispose must move it back.
        /// </summary>
        readonly string cwd = Directory.GetCurrentDirectory();
        readonly StringWriter log;

        public LuaComponentTests()
        {
            // The scripts and prefabs are written as relative Assets/... paths inside Dir, which
            // the Resources load types then find from the current directory.
            Directory.SetCurrentDirectory(Dir);
            // The captured log is put into failure messages, so a Lua error shows why a wait ran
            // out.
            log = CaptureLog();
            // An empty LuaGlobal module sits beside LobbyMain, as the Lobby entity in the boot
            // tests also carries one.
            Write("Assets/LuaScripts/LuaGlobal.lua", "return {}");
            // Every call of log(...) in Lua is kept, in order, in the global list calls.
            Write("Assets/LuaScripts/log.lua", "calls = {}\nfunction log(s) calls[#calls + 1] = s end");
        }

        /// <summary>
        /// Order matters: the directory is restored first, then the static caches are cleared, and
        /// only then does the base clean up its folders.
        /// </summary>
        public override void Dispose()
        {
            Directory.SetCurrentDirectory(cwd);
            // The view and widget pools and the dialogs are static: they outlive the player's reset.
            LuaManager.CleanAllView();
            LuaManager.CleanAllWidgetCache();
            Alert.Shown.Clear();
            base.Dispose();
        }

        /// <summary>A prefab in the plain JSON form, written with ' for ".</summary>
        void Prefab(string path, string json) => Write("Assets/Resources/" + path + ".prefab", json.Replace('\'', '"'));

        /// <summary>The start, which boots without the ping and launches the main module LobbyMain holding
        /// the script; returns Lua's globals once the script has run to its end.</summary>
        LuaTable Launch(string main)
        {
            // The script first requires log, so calls and log exist before the test's code runs.
            // It ends by setting done; a script that errors never reaches that line.
            Write("Assets/LuaScripts/LobbyMain.lua", "require 'log'\n" + main + "\ndone = true");
            // Scripts and assets are loaded through Resources from the test folder, and the ping
            // is skipped, so no asset site or server check is involved.
            Start("BLOCKS_ASSET_LOAD", "Resources", "BLOCKS_SCRIPT_LOAD", "Resources", "BLOCKS_SKIP_PING", "1");
            // The ?. covers the frames before the Lua environment exists, when luaEnv is still
            // null.
            Assert.True(Host.RunUntil(() => LuaMain.I.luaEnv?.Global.Get<bool>("done") == true, 5), "LobbyMain did not run to its end: " + log);
            return LuaMain.I.luaEnv.Global;
        }

        /// <summary>Calls the Lua function given by its source with the arguments.</summary>
        static object[] Lua(string function, params object[] args) =>
            ((LuaFunction)LuaMain.I.luaEnv.DoString("return " + function)[0]).Call(args);

        /// <summary>
        /// Reads the Lua list from index 1 to its length, giving the logged strings in call order.
        /// </summary>
        static string[] Calls(LuaTable g)
        {
            var t = g.Get<LuaTable>("calls");
            return Enumerable.Range(1, t.Length).Select(i => t.Get<int, string>(i)).ToArray();
        }

        [Fact]
        public void BehaviourMessagesReachLuaWithSelfAndTheirArguments()
        {
            // The mask lists Start, Update and OnTriggerEnter only. OnTriggerExit is defined but
            // not in the mask, so 'exit' is never logged.
            Write("Assets/LuaScripts/mover.lua", @"local M = {}
function M:Start() log('start') end
function M:Update() self.updates = (self.updates or 0) + 1 end
function M:OnTriggerEnter(other, tag) self.other, self.tag = other, tag end
function M:OnTriggerExit() log('exit') end
return M");
            Write("Assets/LuaScripts/target.lua", @"return { OnCollisionEnter = function(self, other, tag, id) self.other, self.tag, self.id = other, tag, id end }");
            Prefab("Prefabs/Mover", @"{'name':'Mover','tag':'Player','components':[{'type':'UnityEngine.Collider'},
{'type':'Blocks.Lua.LuaBehaviour','fields':{'luaScript':'mover','behaviourMask':'Start, Update, OnTriggerEnter'}}]}");
            // Target uses LuaScript with NeedBehaviour. The launch script calls Instance and
            // OnCreate itself before OnCollisionEnter can reach the table.
            Prefab("Prefabs/Target", @"{'name':'Target','tag':'Enemy','components':[{'type':'UnityEngine.Collider'},
{'type':'Blocks.Lua.LuaScript','fields':{'m_ScriptDump':'return require [[target]]','Single':true,'NeedBehaviour':true,'behaviourMask':'OnCollisionEnter'}}]}");
            var g = Launch(@"local Object, Resources = CS.UnityEngine.Object, CS.UnityEngine.Resources
a = Object.Instantiate(Resources.Load('Prefabs/Mover'))
b = Object.Instantiate(Resources.Load('Prefabs/Mover'))
target = Object.Instantiate(Resources.Load('Prefabs/Target')):GetComponent(typeof(CS.Blocks.Lua.LuaScript))
target:Instance()
target:OnCreate()");
            var a = g.Get<GameObject>("a");
            var target = g.Get<LuaScript>("target");
            var ta = a.GetComponent<LuaBehaviour>().GetLuaTable();
            var tb = g.Get<GameObject>("b").GetComponent<LuaBehaviour>().GetLuaTable();
            // Updates already ran during the launch frames, so the count now is the baseline for
            // the three frames that follow.
            int updates = ta.Get<int>("updates");
            for (int i = 0; i < 3; i++) Host.Frame();
            a.SendMessage("OnTriggerEnter", target.GetComponent<Collider>());
            a.SendMessage("OnTriggerExit", target.GetComponent<Collider>());
            target.SendMessage("OnCollisionEnter", new Collision(a.GetComponent<Collider>()));

            // One 'start' per Mover and no 'exit'. b got no trigger, so its table has no other.
            Assert.Equal(new[] { "start", "start" }, Calls(g));
            Assert.Equal(updates + 3, ta.Get<int>("updates"));
            Assert.Equal(updates + 3, tb.Get<int>("updates"));
            Assert.Null(tb.Get<LuaTable>("other"));
            var r = Lua("function(ta, tt) return ta.other == tt, ta.tag, tt.other == ta, tt.tag, tt.id end", ta, target.GetScriptTable());
            // Each side receives the other's Lua table and the other's tag. The id is the instance
            // ID of a's transform, which arrives as a Lua integer (long).
            Assert.Equal(new object[] { true, "Enemy", true, "Player", (long)a.transform.GetInstanceID() }, r);
        }

        [Fact]
        public void EnterMessagesFromARootObjectWithoutLuaGiveNil()
        {
            Write("Assets/LuaScripts/hit.lua", @"local M = {}
for _, n in ipairs({ 'OnTriggerEnter', 'OnTriggerEnter2D', 'OnCollisionEnter', 'OnCollisionEnter2D' }) do
  M[n] = function(self, t, tag) log(n .. ' ' .. tostring(t) .. ' ' .. tag) end
end
return M");
            // Both components share this mask, so every message reaches two handlers. Ground has
            // no Lua and no tag, so t is nil and tag is "Untagged", and each line is logged twice
            // in a row.
            const string mask = "'behaviourMask':'OnTriggerEnter, OnTriggerEnter2D, OnCollisionEnter, OnCollisionEnter2D'";
            Prefab("Prefabs/Hit", "{'name':'Hit','components':[{'type':'Blocks.Lua.LuaBehaviour','fields':{'luaScript':'hit'," + mask + "}},"
                + "{'type':'Blocks.Lua.LuaScript','fields':{'m_ScriptDump':'return require [[hit]]','Single':true,'NeedBehaviour':true," + mask + "}}]}");
            var g = Launch(@"hit = CS.UnityEngine.Object.Instantiate(CS.UnityEngine.Resources.Load('Prefabs/Hit'))
local script = hit:GetComponent(typeof(CS.Blocks.Lua.LuaScript))
script:Instance()
script:OnCreate()");
            Host.Frame();
            var hit = g.Get<GameObject>("hit");
            var ground = new GameObject("Ground", typeof(Collider), typeof(Collider2D));
            hit.SendMessage("OnTriggerEnter", ground.GetComponent<Collider>());
            hit.SendMessage("OnTriggerEnter2D", ground.GetComponent<Collider2D>());
            hit.SendMessage("OnCollisionEnter", new Collision(ground.GetComponent<Collider>()));
            hit.SendMessage("OnCollisionEnter2D", new Collision2D(ground.GetComponent<Collider2D>()));
            var calls = new[] { "OnTriggerEnter", "OnTriggerEnter2D", "OnCollisionEnter", "OnCollisionEnter2D" }.Select(n => n + " nil Untagged");
            Assert.Equal(calls.SelectMany(c => new[] { c, c }), Calls(g));
        }

        [Fact]
        public void LuaViewHooksRunOnTheViewThenItsChildrenAndScrollElementsAreCreated()
        {
            // A view module logs each hook with its name; Instantiate gives each object its own table.
            Write("Assets/LuaScripts/ui/view.lua", @"return function(name) local V = {}
V.list = {}
function V:Instantiate() self.__index = self return setmetatable({}, self) end
function V:OnCreate() log('create ' .. name) end
function V:OnOpen(intent) log('open ' .. name .. ' ' .. tostring(intent and intent.id)) end
function V:OnClose() log('close ' .. name) end
function V:OnDestroy() log('destroy ' .. name) end
return V end");
            // Builds an open LuaUIView component whose script calls ui.view with the name. The
            // caller closes the braces after adding children, fields or properties.
            string View(string name) => "{'type':'Blocks.Lua.LuaUIView','fields':{'m_ScriptDump':'return require([[ui.view]])([[" + name + "]])'";
            // Panel lists Child and the inactive List/Item as Lua children. It binds list to the
            // ScrollContent and sample to Item's RectTransform, the template OnInstanceElement
            // copies.
            Prefab("View/Panel", "{'name':'Panel','components':[{'type':'UnityEngine.RectTransform'}," + View("panel") + @",
'children':[{'ref':'Panel/Child'},{'ref':'Panel/List/Item'}],'fields':[{'name':'list','obj':{'ref':'Panel/List#Blocks.UI.ScrollContent'}}],
'properties':[{'name':'sample','type':'Transform','obj':{'ref':'Panel/List/Item#UnityEngine.RectTransform'}}]}}],
'children':[{'name':'Child','components':[{'type':'UnityEngine.RectTransform'}," + View("child") + @"}}]},
{'name':'List','components':[{'type':'UnityEngine.RectTransform'},{'type':'Blocks.UI.ScrollContent'}],
 'children':[{'name':'Item','active':false,'components':[{'type':'UnityEngine.RectTransform'}," + View("item") + "}}]}]}]}");
            var g = Launch(@"local go = CS.UnityEngine.Object.Instantiate(CS.UnityEngine.Resources.Load('View/Panel'))
view = go:GetComponent(typeof(CS.Blocks.Lua.LuaUIView))
view:Instance()
view:OnCreate()
view:SetIntent({ id = 7 })
view:OnOpen()
panel = view:GetScriptTable()
element = panel.list.userdata.OnInstanceElement(panel.sample)
view:OnClose()
view:Close(true)");
            // The intent reaches only the panel, so children open with nil. The scroll element
            // gets only a create. On destroy, Child goes before Panel and the Item after it.
            Assert.Equal(new[] { "create panel", "create child", "create item", "open panel 7", "open child nil", "open item nil",
                "create item", "close panel", "close child", "close item", "destroy child", "destroy panel", "destroy item" }, Calls(g));
            // Close(true) destroyed the view component, which Unity's == then reports as null.
            Assert.True(g.Get<LuaUIView>("view") == null);
            var element = g.Get<RectTransform>("element");
            // The element is a clone of the inactive Item template.
            Assert.True(element != null && element.name == "Item(Clone)");
            // The element has its own table, whose metatable is the template Item's table, set by
            // Instantiate.
            var r = Lua("function(p, e) return e ~= p.Item, getmetatable(e) == p.Item end", g.Get<LuaTable>("panel"),
                element.GetComponent<LuaUIView>().GetScriptTable());
            Assert.Equal(new object[] { true, true }, r);
        }

        /// <summary>View/UITest: a LuaScript view of module ui.test binding a property of each kind, a field, a
        /// field array, a Lua child and a group; Instantiate gives each object its own field tables.</summary>
        void TestView()
        {
            // creates counts OnCreate calls and serial records each object's place in that order.
            // Instantiate gives every object fresh title, rows and cells tables for the bindings
            // to fill.
            Write("Assets/LuaScripts/ui/test.lua", @"creates = 0
local T = {}
function T:Instantiate() self.__index = self return setmetatable({ title = {}, rows = { {}, {} }, cells = {} }, self) end
function T:OnCreate() creates = creates + 1 self.serial = creates end
return T");
            string Node(string name, string type) => "{'name':'" + name + "','components':[{'type':'" + type + "'}]}";
            // Binds: tint is a Color with g 0.5, icon a GameObject, and title a Text. rows is a
            // field array of Row1 (the GameObject) and Row2's RectTransform. Badge is a Lua child
            // and also the only member of group cells.
            Prefab("View/UITest", @"{'name':'UITest','components':[{'type':'UnityEngine.RectTransform'},{'type':'Blocks.Lua.LuaScript','fields':{
'm_ScriptDump':'return require [[ui.test]]','properties':[{'name':'tint','type':'Color','color':{'r':1,'g':0.5,'b':0,'a':1}},
 {'name':'icon','type':'GameObject','obj':{'ref':'UITest/Icon'}}],'fields':[{'name':'title','obj':{'ref':'UITest/Title#UnityEngine.UI.Text'}}],
'fieldArrays':[{'name':'rows','fields':[{'name':'a','obj':{'ref':'UITest/Row1'}},{'name':'b','obj':{'ref':'UITest/Row2#UnityEngine.RectTransform'}}]}],
'children':[{'ref':'UITest/Badge'}],'groups':[{'groupName':'cells','children':[{'ref':'UITest/Badge'}]}]}}],
'children':[" + Node("Title", "UnityEngine.UI.Text") + "," + Node("Icon", "UnityEngine.RectTransform") + "," + Node("Row1", "UnityEngine.RectTransform") + ","
                + Node("Row2", "UnityEngine.RectTransform") + @",{'name':'Badge','components':[{'type':'Blocks.Lua.LuaScript','fields':{'m_ScriptDump':'return { kind = [[badge]] }','Single':true}}]}]}");
        }

        [Fact]
        public void OpenViewBindsOnceAndWidgetsAndViewCopiesGetTheirOwnTables()
        {
            TestView();
            var g = Launch(@"local M = CS.Blocks.Lua.LuaManager
view = M.OpenView('UITest')
same = rawequal(view, M.OpenView('UITest')) and rawequal(view, M.GetView('UITest', false))
w1, w2 = M.InstanceWidget('UITest'), M.InstanceWidget('UITest')
copy = M.InstanceView('UITest')
missing = M.GetView('Missing', false)");
            // A second OpenView and GetView return the very same table, so the view is bound once.
            Assert.True(g.Get<bool>("same"));
            Assert.Null(g.Get<object>("missing"));
            // Four creates: the view, two widgets and one view copy.
            Assert.Equal(4, g.Get<int>("creates"));
            var r = Lua(@"function(v) return v.serial, v.title.userdata.name, v.title.gameObject.name, v.tint.g, v.icon.name,
v.rows[1].gameObject.name, v.rows[2].userdata.name, v.Badge.kind, rawequal(v.cells[1], v.Badge), v.gameObject.activeSelf, v.userdata.name end", g.Get<LuaTable>("view"));
            // Each binding exposes both userdata and gameObject. The Badge child and the first
            // cells entry are the same table.
            Assert.Equal(new object[] { 1L, "Title", "Title", 0.5, "Icon", "Row1", "Row2", "badge", true, true, "UITest" }, r);
            r = Lua(@"function() return w1.serial, w2.serial, w1.title.userdata ~= w2.title.userdata, w1.gameObject.activeSelf,
copy.serial, getmetatable(copy) == view, copy.title.userdata ~= view.title.userdata end");
            // Widgets get serials 2 and 3 and their own title bindings. The copy is serial 4, and
            // its metatable is the opened view's table.
            Assert.Equal(new object[] { 2L, 3L, true, true, 4L, true, true }, r);

            // GetWidgetByInstance binds a given copy with the given object's table (here the view) and gives the copy's table.
            r = Lua(@"function() local go = CS.UnityEngine.Object.Instantiate(view.gameObject)
local w3 = CS.Blocks.Lua.LuaManager.GetWidgetByInstance(view.gameObject, go)
return w3.serial, getmetatable(w3) == view, rawequal(w3, go:GetComponent(typeof(CS.Blocks.Lua.LuaScript)):GetScriptTable()) end");
            // The copy made from the view's object is created fifth and bound with the view's
            // table as its metatable.
            Assert.Equal(new object[] { 5L, true, true }, r);
            var w1 = g.Get<LuaTable>("w1").Get<GameObject>("gameObject");
            Lua("function() CS.Blocks.Lua.LuaManager.CleanWidgetCache('UITest') CS.Blocks.Lua.LuaManager.DestoryView('UITest') end");
            Host.Frame();
            // After one frame the cached widget object is destroyed. The destroyed view stays only
            // as an inactive object.
            Assert.True(w1 == null);
            Assert.False(g.Get<LuaTable>("view").Get<GameObject>("gameObject").activeSelf);
        }

        [Fact]
        public void AViewOpensAgainAfterItsDestroyAndOnceAfterAnAdditiveSceneUnloads()
        {
            TestView();
            // The view is opened and destroyed within the same launch.
            Launch("CS.Blocks.Lua.LuaManager.OpenView('UITest') CS.Blocks.Lua.LuaManager.DestoryView('UITest')");
            // The frame lets the destroy take effect before the view is opened again.
            Host.Frame();
            // The view opened again is a new one, with its script.
            var view = (LuaTable)Lua("function() return CS.Blocks.Lua.LuaManager.OpenView('UITest') end")[0];
            Assert.True(view.Get<LuaScript>("userdata") != null);
            // Mode 1 loads Second additively beside the current scene.
            Lua("function() CS.Blocks.Lua.LuaManager.LoadScene('Second', 1) end");
            Host.Frame();
            Lua("function() CS.Blocks.Lua.LuaManager.UnloadSceneAsync('Second') end");
            Host.Frame();
            Lua("function() CS.Blocks.Lua.LuaManager.OpenView('UITest') end");
            Host.Frame();
            // After the additive scene unloads, opening again leaves exactly one UITest, not a
            // second copy.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<LuaScript>(), s => s.name == "UITest");
        }

        [Fact]
        public void APrefabPropertyOfASpriteAssetReachesTheViewsLuaAsASprite()
        {
            // A PNG header of a 4x4 image.
            File.WriteAllBytes(Write("Assets/Resources/Images/star.png", ""), new byte[] { 0x89, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 4, 0, 0, 0, 4 });
            // OnCreate puts the bound star property on the Image, so the sprite seen from C# is
            // the one Lua received.
            Write("Assets/LuaScripts/ui/star.lua", "return { OnCreate = function(self) self.gameObject:GetComponent(typeof(CS.UnityEngine.UI.Image)).sprite = self.star end }");
            // The asset reference "Images/star#UnityEngine.Sprite" loads the PNG as a Sprite
            // rather than a texture.
            Prefab("View/Star", @"{'name':'Star','components':[{'type':'UnityEngine.UI.Image'},{'type':'Blocks.Lua.LuaScript','fields':{'m_ScriptDump':'return require [[ui.star]]',
'Single':true,'properties':[{'name':'star','type':'Sprite','obj':{'asset':'Images/star#UnityEngine.Sprite'}}]}}]}");
            var g = Launch("view = CS.Blocks.Lua.LuaManager.OpenView('Star')");
            var sprite = g.Get<LuaTable>("view").Get<GameObject>("gameObject").GetComponent<UnityEngine.UI.Image>().sprite;
            Assert.Equal(("star", 4f), (sprite?.name, sprite?.rect.width));
        }

        [Fact]
        public void ManagerCallsReachTheDeviceScenesEntitiesAndRestart()
        {
            var g = Launch(@"local M = CS.Blocks.Lua.LuaManager
M.ShowNativeDialog('Title', 'Message', 'OK', 'Cancel', function() log('ok') end, function() log('cancel') end)
M.OpenSystemFile('file:///tmp/a b.txt')
M.LoadAssetEntityAsync('Lobby', function(done, progress) log('loaded ' .. tostring(done) .. ' ' .. progress) end)
M.LoadScene('Second', 1)
M.SetScreenOrientation(4)
platform = M.Platform()");
            // Alert.Last is the native dialog just requested. PressNegative runs its cancel
            // callback, logging 'cancel'.
            var dialog = Alert.Last;
            Assert.Equal(new[] { "Title", "Message", "OK", "Cancel" }, new[] { dialog.Title, dialog.Message, dialog.PositiveText, dialog.NegativeText });
            dialog.PressNegative();
            // The entity load callback ran first, with done true and progress 1.0.
            Assert.Equal(new[] { "loaded true 1.0", "cancel" }, Calls(g));
            // The space in the file path is escaped as %20 in the opened URL.
            Assert.Equal("file:///tmp/a%20b.txt", Application.LastOpenedURL);
            // Orientation 4 gives LandscapeRight.
            Assert.Equal(ScreenOrientation.LandscapeRight, Screen.orientation);
            Assert.Equal(Application.platform.ToString(), g.Get<string>("platform"));
            // GetConfigVersion reads Configuartion.version at call time, so a change made from C#
            // is seen at once.
            Configuartion.version = "9";
            Assert.Equal("9", Lua("function() return CS.Blocks.Lua.LuaManager.GetConfigVersion() end")[0]);
            // The scene count changes only after a frame, both for the load and for the unload.
            Host.Frame();
            Assert.Equal(2, UnityEngine.SceneManagement.SceneManager.sceneCount);
            Lua("function() CS.Blocks.Lua.LuaManager.UnloadSceneAsync('Second') end");
            Host.Frame();
            Assert.Equal(1, UnityEngine.SceneManagement.SceneManager.sceneCount);

            // Restart runs the boot again, which launches LobbyMain in a new Lua environment.
            var env = LuaMain.I.luaEnv;
            Lua("function() CS.Blocks.Lua.LuaManager.ApplicationRestart() end");
            // Waiting for a new luaEnv with done set shows the boot ran again and LobbyMain
            // reached its end.
            Assert.True(Host.RunUntil(() => LuaMain.I.luaEnv != env && LuaMain.I.luaEnv.Global.Get<bool>("done"), 5), log.ToString());
        }

        [Fact]
        public void AssetCheckProgressReachesTheLuaViewBesideTheCheckBehaviour()
        {
            Entity("Shop", Folder("Shop"));
            // Each file name is logged only when it changes, decompress progress is ignored, and
            // the finish logs err and Shop's status.
            Write("Assets/LuaScripts/ui/checker.lua", @"local M = CS.Blocks.Lua.LuaManager
return { OnUpdateAssets = function(self, file) if self.last ~= file then self.last = file log('update ' .. file) end end,
OnDecompressFiles = function(self, file, progress) end,
OnCheckFinished = function(self, err, msg) log('finished ' .. err .. ' ' .. M.AssetEntityStatus('Shop')) end }");
            // The check behaviour sits on the same object as the Lua view, so its callbacks reach
            // the view's table.
            Prefab("View/Checker", "{'name':'Checker','components':[{'type':'Blocks.Lua.LuaUIView','fields':{'m_ScriptDump':'return require [[ui.checker]]','Single':true}},"
                + "{'type':'Blocks.LuaAssetsCheckBehavior'}]}");
            var g = Launch(@"local M = CS.Blocks.Lua.LuaManager
checker = CS.UnityEngine.Object.Instantiate(CS.UnityEngine.Resources.Load('View/Checker'))
checker:GetComponent(typeof(CS.Blocks.Lua.LuaUIView)):Instance()
M.CheckAssetEntity('Shop', checker)");
            Assert.True(Host.RunUntil(() => Calls(g).Length == 3, 10), log.ToString());
            // The check covers Shop and then Global, and finishes with err 1 and Shop's status 0.
            Assert.Equal(new[] { "update Shop", "update Global", "finished 1 0" }, Calls(g));
            Assert.True(File.Exists(Path.Combine(Storage, "Shop", AssetsConst.AssetMetaName)));

            // The repair clears the downloads and checks the entity again with the same listener.
            Lua("function() CS.Blocks.Lua.LuaManager.RepairAssetsEntity('Shop', checker, function() log('repair ' .. CS.Blocks.Lua.LuaManager.AssetEntityStatus('Shop')) end) end");
            // Seven calls are the three earlier ones plus four from the repair.
            Assert.True(Host.RunUntil(() => Calls(g).Length == 7, 10), log.ToString());
            Assert.Equal(new[] { "repair 1", "update Shop", "update Global", "finished 1 0" }, Calls(g).Skip(3));

            // After RepairAllAssets, a check whose listener is taken off reports nothing to it.
            string meta = Path.Combine(Storage, "Shop", AssetsConst.AssetMetaName);
            // The listener is removed in the same Lua call that starts the check, before any
            // callback can run.
            Lua("function() local M = CS.Blocks.Lua.LuaManager M.RepairAllAssets() M.CheckAssetEntity('Shop', checker) M.UnRegisterEntityCheckListener('Shop', checker) end");
            Assert.False(Directory.Exists(Storage));
            Assert.True(Host.RunUntil(() => File.Exists(meta), 10), log.ToString());
            // Half a second more gives any late callback time to arrive; the count staying at 7
            // shows none did.
            Host.Run(0.5);
            Assert.Equal(7, Calls(g).Length);
            // RepairDisactiveAssets keeps the folders of loaded entities only (the load reads storage).
            Assets.I.assetLoadType = AssetLoadType.StorageAssets;
            Lua("function() CS.Blocks.Lua.LuaManager.LoadAssetEntity('Shop') CS.Blocks.Lua.LuaManager.RepairDisactiveAssets() end");
            Assert.True(File.Exists(meta));
            Assert.False(Directory.Exists(Path.Combine(Storage, "Global")));
        }

        [Fact]
        public void LuaLoadsAssetsAndPlaysAudioWithItsVolumes()
        {
            Write("Assets/Resources/Config/hello.txt", "hello");
            // custom.asset is a Blocks.ScriptableAssets in JSON form, and its name comes from the
            // file name.
            Write("Assets/Resources/Data/custom.asset", "{'type':'Blocks.ScriptableAssets'}".Replace('\'', '"'));
            Write("Assets/Resources/Audio/bgm.wav", "");
            Write("Assets/Resources/Audio/night.wav", "");
            Write("Assets/Resources/Audio/click.wav", "");
            var g = Launch(@"local A, S = CS.Blocks.Lua.LuaAssets, CS.Blocks.Lua.LuaAudio
text, bytes, missing, custom = A.LoadTextAssets('Config/hello').text, A.LoadBinary('Config/hello'), A.LoadBinary('Config/none'), A.LoadCustomAssets('Data/custom').name
S.SetGlobalMusicVolume(0.25)
S.SetGlobalSoundVolume(2)
S.PlayMusic('Audio/bgm')
S.PlayMusic('Audio/night', false)
S.Play('Audio/click')
volumes = { S.GetGlobalMusicVolume(), S.GetGlobalSoundVolume() }");
            // A binary load of a missing path gives nil instead of failing.
            Assert.Equal(new object[] { "hello", "hello", null, "custom" }, new[] { "text", "bytes", "missing", "custom" }.Select(k => g.Get<object>(k)));
            var volumes = g.Get<LuaTable>("volumes");
            // The sound volume set to 2 reads back as 1, while the music volume keeps 0.25.
            Assert.Equal(new[] { 0.25f, 1f }, new[] { volumes.Get<int, float>(1), volumes.Get<int, float>(2) });
            var sources = Audio.AudioManager.I.GetComponents<AudioSource>();
            // The first source holds the looping music and the second plays one-shots. The call
            // with false left bgm as the clip.
            Assert.True(sources[0].isPlaying && sources[0].loop);
            Assert.Equal("bgm", sources[0].clip.name);
            Assert.Equal(0.25f, sources[0].volume);
            Assert.Equal("click", sources[1].LastOneShotClip.name);

            // A covering, fading change fades the music out and the new music in.
            Lua("function() CS.Blocks.Lua.LuaAudio.PlayMusic('Audio/night', true, true) end");
            Host.Frame();
            // One frame into the fade, bgm is still the clip, at a lower volume.
            Assert.True(sources[0].volume < 0.25f && sources[0].clip.name == "bgm");
            // The fade ends with night playing at the full 0.25.
            Assert.True(Host.RunUntil(() => sources[0].clip.name == "night" && sources[0].volume == 0.25f, 3));
        }
    }
}
