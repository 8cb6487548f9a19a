// The Telromex bridges from the start: the example program in a process of its own on the Android
// platform setting (the bridges make their receivers once a process, when Telromex.Init first runs), with
// a game whose Lua script plays the SDK's Java side: it sends the SDK's JSON messages to the receivers.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Telromex.App;
using UnityEngine;
using Xunit;

namespace Blocks.Tests
{
    /// <summary>
    /// Runs the example in a child process, so the receivers are made in a process where
    /// Telromex.Init has not run yet. The result is judged only by the exit code and the printed
    /// lines.
    /// </summary>
    public class PlatformStartTests : TestHost
    {
        [Fact]
        public void InitMakesTheFiveReceiversAndTheirMessagesReachLuaAndGameEntrysVersionCheck()
        {
            // Serializing the Param types keeps the field names the receivers parse. main.lua
            // joins session, placement and callback, so this message must print "rewarded s1p1c1".
            string ad = JsonUtility.ToJson(new TelromexAdEvent.Param { session = "s1", placement = "p1", callback = "c1" });
            // The config field is itself a JSON string, a nested Pong that the update module
            // reads. Its title "New" is the text the update view must show by frame 3.
            string config = JsonUtility.ToJson(new TelromexConfigEvent.Param { module = "update",
                config = JsonUtility.ToJson(new Pong { versioncode = "99.0", downloadurl = "http://127.0.0.1:9/new.apk", title = "New" }) });
            Write("Game/Assets/LuaScripts/main.lua", "function TelromexAdEventOnRewarded(s, p, c) print('rewarded ' .. s .. p .. c) end");
            // Frame 1 checks the five receivers and sends both messages. Frame 3 reads the view
            // the config message opened and quits, well inside the 20-second limit. The [==[ ]==]
            // long brackets keep the JSON's quotes literal inside Lua.
            Write("Game/Assets/LuaScripts/LuaGlobal.lua", @"local G, frames = {}, 0
local Find = CS.UnityEngine.GameObject.Find
function G.Update()
  frames = frames + 1
  if frames == 1 then
    for _, name in ipairs({'TelromexAd', 'TelromexAnalytics', 'TelromexConfig', 'TelromexNotification', 'TelromexPay'}) do
      if Find(name) then print('receiver ' .. name) end
    end
    Find('TelromexAd'):SendMessage('OnRewarded', [==[" + ad + @"]==])
    Find('TelromexConfig'):SendMessage('OnConfigChanged', [==[" + config + @"]==])
  elseif frames == 3 then
    print('update view ' .. CS.UnityEngine.Object.FindObjectOfType(typeof(CS.Blocks.UIClientUpdateView)).R_TitleTxt.text)
    CS.UnityEngine.Application.Quit()
  end
end
return G");
            // Reuses the running dotnet host when the tests run under it, else starts whatever
            // "dotnet" the path finds.
            var run = new ProcessStartInfo(Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var a in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "Example.dll"), Path.Combine(Dir, "Game") }) run.ArgumentList.Add(a);
            run.Environment["UNITY_PLATFORM"] = "Android";
            run.Environment["BLOCKS_LUA_LAUNCH_AWAKE"] = "true";
            run.Environment["BLOCKS_LUA_MAIN"] = "main";
            run.Environment["BLOCKS_RUN_SECONDS"] = "20";
            using var program = Process.Start(run);
            // Standard error is drained asynchronously while standard output is read to the end,
            // so neither full pipe can stall the child.
            var errors = program.StandardError.ReadToEndAsync();
            var lines = program.StandardOutput.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            program.WaitForExit();
            Assert.True(program.ExitCode == 0, errors.Result);
            foreach (var name in new[] { "TelromexAd", "TelromexAnalytics", "TelromexConfig", "TelromexNotification", "TelromexPay" })
                Assert.Contains("[Log] receiver " + name, lines);
            Assert.Contains("[Log] rewarded s1p1c1", lines);
            Assert.Contains("[Log] update view New", lines);
        }
    }
}
