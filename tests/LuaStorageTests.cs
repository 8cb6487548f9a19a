// The Lua runtime with the StorageAssets script load type: require goes through StorageLoader to
// AssetsLoader.LoadScripts, which reads the signed scripts of the loaded entities.
using Blocks.Lua;
using Xunit;

namespace Blocks.Tests
{
    public class LuaStorageTests : AssetsTestHost
    {
        [Fact]
        public void StorageScriptsAreRequiredThroughAssetsLoader()
        {
            string src = Folder("Lobby", "lobby");
            Script(src, "LuaGlobal", "return { Update = function() FRAMES = (FRAMES or 0) + 1 end }", true);
            Script(src, "game.main", "MAIN = require 'Lobby/main'; BAD = select(2, pcall(require, 'Lobby/bad'))", true);
            Entity("Lobby", src);
            Start();
            Assert.Equal(AssetsCheckError.Finished, Check("Lobby").Result);
            Assert.True(AssetsLoader.I.LoadEntity("Lobby"));
            LuaMain.I.Launch("game.main");
            UnityEngine.Host.Frame();
            var g = LuaMain.I.luaEnv.Global;
            Assert.Equal(1, g.Get<int>("FRAMES"));
            Assert.Equal("lobby", g.Get<string>("MAIN"));
            Assert.Contains("module 'Lobby/bad' not found", g.Get<string>("BAD"));
        }
    }
}
