// Networking from Lua scripts of the started game: TCP and WebSocket sessions against loopback
// servers started here, the simulated server, HTTP, and [MessageHandle] handlers.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Blocks.Lua;
using Blocks.Net;
using UnityEngine;
using XLua;
using Xunit;

namespace Blocks.Tests
{
    /// <summary>
    /// Each test writes a Lua main module named net, starts the game, and checks the global table R
    /// that the script fills. A fresh instance per test gets its own NetServers, which Dispose
    /// stops.
    /// </summary>
    public class NetTests : TestHost
    {
        /// <summary>
        /// Prepended to every script: it binds N to LuaNet and resets R, the table Run returns.
        /// </summary>
        const string Lua = "local N = CS.Blocks.Lua.LuaNet\nR = {}\n";
        readonly string cwd = Directory.GetCurrentDirectory();
        readonly NetServers servers = new NetServers();

        public override void Dispose()
        {
            // Stopping the servers makes their pending accept calls fail, which ends the
            // background loops.
            servers.Dispose();
            Directory.SetCurrentDirectory(cwd);
            Environment.SetEnvironmentVariable("BLOCKS_LUA_MAIN", null);
            Environment.SetEnvironmentVariable("BLOCKS_LUA_LAUNCH_AWAKE", null);
            base.Dispose();
        }

        /// <summary>Starts the game with the script as its main module, then runs frames until the Lua condition holds; gives R.</summary>
        LuaTable Run(string script, string until)
        {
            Directory.SetCurrentDirectory(Dir);
            Write("Assets/LuaScripts/LuaGlobal.lua", "return {}");
            Write("Assets/LuaScripts/net.lua", Lua + script);
            Environment.SetEnvironmentVariable("BLOCKS_LUA_MAIN", "net");
            Environment.SetEnvironmentVariable("BLOCKS_LUA_LAUNCH_AWAKE", "true");
            Example.Scene.Create(null);
            var env = LuaMain.I.luaEnv;
            // The condition is evaluated with DoString on every frame, and true.Equals accepts
            // only a Lua boolean true, so conditions are written as comparisons like "R.d ~= nil"
            // and not as plain values. The condition text also serves as the failure message.
            Assert.True(Host.RunUntil(() => true.Equals(env.DoString("return " + until)[0]), 10), until);
            return env.Global.Get<LuaTable>("R");
        }

        [Fact]
        public void TcpRequestsPushesTimeoutsAndWarnings()
        {
            // Traced against NetServers. Op 1 is answered in two writes and still yields "re:a".
            // Op 3 makes the server push op 100, which reaches the push handler with err 0. Op 5
            // gets no answer, so after the 1.5 s timeout its callback sees err 1 and nil, and the
            // global handler logs "1:5". The warning callback turns on and then off. last runs
            // once a and c are both done; it disconnects, and the later op 1 request fails with
            // err 2, logged as "2:1".
            var r = Run(@"R.warn = ''
N.Init(function(op, err, bytes) R.push = op .. ':' .. err .. ':' .. bytes return true end,
    function(on) R.warn = R.warn .. tostring(on) .. ' ' end,
    function(err, op) R.global = (R.global or '') .. err .. ':' .. op .. ' ' end)
N.SetNetTimeOut(1.5)
N.SetNetWarningTime(0.5)
local net = N.CreateNetWork(0, 'tcp')
local function last()
    if not (R.a and R.c) then return end
    N.DisposeTcp()
    R.buf = N.TcpBufferSize('tcp')
    N.Disconnect('tcp')
    R.after = N.GetNetAvaliable('tcp')
    N.SendRequest(net, 1, 'd', function(err) R.d = err end, 2)
end
N.DialNetWork('tcp', '127.0.0.1', " + servers.TcpPort + @", '', function()
    R.connected = N.GetNetAvaliable('tcp')
    N.SendRequest(net, 5, 'c', function(err, res) R.c = err .. ':' .. tostring(res) last() end, 6)
    for i = 1, 2 do N.SendRawRequest(net, 7, 8, 'b', function(err, res) R.b = (R.b or '') .. err .. ':' .. res end, 3, 2, true) end
    N.SendMessage(net, 3, 'm')
    N.SendRequest(net, 1, 'a', function(err, res) R.a = err .. ':' .. res last() end, 2)
end)", "R.d ~= nil");
            Assert.True(r.Get<bool>("connected"));
            Assert.Equal("0:re:a", r.Get<string>("a"));
            // Two identical raw requests are sent, yet R.b is expected to hold a single answer.
            Assert.Equal("0:re:b", r.Get<string>("b"));
            Assert.Equal("100:0:push:m", r.Get<string>("push"));
            Assert.Equal("1:nil", r.Get<string>("c"));
            Assert.False(r.Get<bool>("after"));
            Assert.Equal(2, r.Get<int>("d"));
            Assert.Equal(0, r.Get<int>("buf"));
            Assert.Contains("1:5 ", r.Get<string>("global"));
            Assert.Contains("2:1 ", r.Get<string>("global"));
            Assert.Equal("true false ", r.Get<string>("warn"));
        }

        [Fact]
        public void WebSocketRequestPushAndTimeout()
        {
            // Request 'a' is answered "re:a", and the callback then sends 'push'. The server's
            // "pushed" reaches the push handler, which lowers the timeout to 0.5 s and sends
            // 'ignore'. The server never answers 'ignore', so its callback gets err 1.
            var r = Run(@"local net
N.Init(function(op, err, bytes)
    R.push = op .. ':' .. bytes
    N.SetNetTimeOut(0.5)
    N.SendRequest(net, 0, 'ignore', function(err) R.c = err end, 10000000)
    return true
end, nil, nil)
net = N.CreateNetWork(1, 'ws')
N.DialNetWork('ws', 'ws://127.0.0.1', " + servers.HttpPort + @", '/ws/', function()
    R.connected = N.GetNetAvaliable('ws')
    N.SendRequest(net, 0, 'a', function(err, res) R.a = err .. ':' .. res N.SendMessage(net, 0, 'push') end, 10000000)
end)", "R.c ~= nil");
            Assert.True(r.Get<bool>("connected"));
            Assert.Equal("0:re:a", r.Get<string>("a"));
            Assert.Equal("10000000:pushed", r.Get<string>("push"));
            Assert.Equal(1, r.Get<int>("c"));
        }

        [Fact]
        public void TcpBufferSizeOfADialThatFoundNoServerIsZero()
        {
            // No server listens on this port, so the dial still calls back but is unavailable.
            // TcpBufferSize must neither raise an error nor return anything but 0.
            int port = FreePort();
            var r = Run(@"N.CreateNetWork(0, 'tcp')
N.DialNetWork('tcp', '127.0.0.1', " + port + @", '', function()
    R.connected = N.GetNetAvaliable('tcp')
    R.ok, R.buf = pcall(N.TcpBufferSize, 'tcp')
end)", "R.ok ~= nil");
            Assert.False(r.Get<bool>("connected"));
            Assert.Equal((true, 0), (r.Get<bool>("ok"), r.Get<int>("buf")));
        }

        /// <summary>
        /// The simulated server answers every message with op+1 and "sim:" prepended. Request 20
        /// expects 21, so it gets "0:sim:x". The message with op OP comes back as OP+1, which goes
        /// either to the push handler or to a [MessageHandle] method.
        /// </summary>
        const string Simulator = @"N.Init(function(op, err, bytes) R.push = op return true end, nil, nil)
local server
server = CS.Blocks.Lua.LuaSimServer.CreateServer(function(op, data) server:SendMessage(op + 1, 'sim:' .. data) end)
local sim = N.CreateSimluator(0, 'sim')
N.BindSimulatorServer(sim, server)
N.DialNetWork('sim', '', 0, '', function()
    N.SendRequest(sim, 20, 'x', function(err, res) R.sim = err .. ':' .. res end, 21)
    N.SendMessage(sim, OP, 'y')
end)";

        [Fact]
        public void SimulatedServerAnswersARequest()
        {
            // Op 51 has no handler, so it falls through to the Lua push function.
            var r = Run(Simulator.Replace("OP", "50"), "R.push ~= nil");
            Assert.Equal("0:sim:x", r.Get<string>("sim"));
            Assert.Equal(51, r.Get<int>("push"));
        }

        [MessageReceiver]
        class Receiver
        {
            /// <summary>
            /// Static state persists across tests, so the test resets it before running.
            /// </summary>
            internal static string Got;
            [MessageHandle(101)]
            static void OnMessage(uint opcode, NetError netError, byte[] bytes) { Got = opcode + ":" + Encoding.UTF8.GetString(bytes); }
        }

        [Fact]
        public void MessageHandleMethodTakesTheMessagesOfItsOpcode()
        {
            Receiver.Got = null;
            var r = Run(Simulator.Replace("OP", "100"), "R.sim ~= nil");
            // One more frame lets the op 101 message be delivered after the request's answer.
            // Receiver takes it, and the Lua push handler never sees it.
            Host.Frame();
            Assert.Equal("101:sim:y", Receiver.Got);
            Assert.Null(r.Get<object>("push"));
        }

        [Fact]
        public void HttpGetAndPostCallBackWithCodeAndText()
        {
            // A plain GET of a missing page gives -1 and the status line, while GetBestHttpRequest
            // gives 404 and the body. The server echoes POST bodies, so a table is sent
            // form-encoded ("a=x+y") and a raw string also arrives with "+" for its space.
            var r = Run(@"local url = '" + servers.Url + @"'
local function cb(name) return function(code, text) R[name] = code .. ':' .. text end end
N.GetHttpRequest(url .. 'page', cb('page'))
N.GetHttpRequest(url .. 'none', cb('none'))
N.GetBestHttpRequest(url .. 'none', cb('best'))
N.PostHttpRequest(url .. 'post', { a = 'x y' }, cb('form'))
N.PostHttpRequest(url .. 'post', 'raw text', cb('raw'))",
                "(R.page and R.none and R.best and R.form and R.raw) ~= nil");
            Assert.Equal("200:hello page", r.Get<string>("page"));
            Assert.Equal("-1:HTTP/1.1 404 Not Found", r.Get<string>("none"));
            Assert.Equal("404:missing", r.Get<string>("best"));
            Assert.Equal("200:a=x+y", r.Get<string>("form"));
            Assert.Equal("200:raw+text", r.Get<string>("raw"));
        }
        [Fact]
        public void BestHttpGetOfAnUnreachableServerCallsBackWithMinusOne()
        {
            var r = Run("N.GetBestHttpRequest('http://127.0.0.1:" + FreePort() + "/', function(code, text) R.code, R.text = code, tostring(text) end)", "R.code ~= nil");
            Assert.Equal((-1L, "nil"), (r.Get<long>("code"), r.Get<string>("text")));
        }
    }

    /// <summary>
    /// Loopback servers: TCP with TcpSession's frames (op 3: a push of op 100; op 5: no answer;
    /// else the answer op+1, op 1's in two writes whose last is 3 bytes), and HTTP with a
    /// WebSocket endpoint (text answers; "ignore" gets none).
    /// </summary>
    sealed class NetServers : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose, and the constructor reads the chosen port back.
        /// </summary>
        readonly TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
        readonly HttpListener http = new HttpListener();
        public readonly int TcpPort, HttpPort;
        public string Url => "http://127.0.0.1:" + HttpPort + "/";

        public NetServers()
        {
            tcp.Start();
            TcpPort = ((IPEndPoint)tcp.LocalEndpoint).Port;
            // The HTTP prefix needs a concrete port, so a free one is picked before listening.
            HttpPort = TestHost.FreePort();
            http.Prefixes.Add(Url);
            http.Start();
            // The serving loops run in the background; the constructor does not wait for a client.
            Task.Run(ServeTcp);
            Task.Run(ServeHttp);
        }

        /// <summary>
        /// Frame layout: a 2-byte length that counts the 6-byte header, then the 4-byte op, then
        /// the UTF-8 text, all in BitConverter's byte order. For example, Frame(2, "re:a") is
        /// length 10, then op 2, then 4 text bytes.
        /// </summary>
        static byte[] Frame(uint op, string text) =>
            BitConverter.GetBytes((ushort)(6 + Encoding.UTF8.GetByteCount(text))).Concat(BitConverter.GetBytes(op)).Concat(Encoding.UTF8.GetBytes(text)).ToArray();

        async Task ServeTcp()
        {
            try
            {
                // Only one client is ever accepted, which is enough for one dial per test. The
                // loop ends when a read fails after the client disconnects, and the catch swallows
                // that failure.
                using var client = await tcp.AcceptTcpClientAsync();
                var s = client.GetStream();
                var head = new byte[6];
                while (true)
                {
                    await s.ReadExactlyAsync(head);
                    var body = new byte[BitConverter.ToUInt16(head, 0) - 6];
                    await s.ReadExactlyAsync(body);
                    uint op = BitConverter.ToUInt32(head, 2);
                    // The frame is built before the op 5 check, but op 5 skips the write, so that
                    // request never gets an answer and times out.
                    var f = op == 3 ? Frame(100, "push:" + Encoding.UTF8.GetString(body)) : Frame(op + 1, "re:" + Encoding.UTF8.GetString(body));
                    if (op == 5) continue;
                    // For op 1 all but the last 3 bytes go first and the rest 200 ms later, so the
                    // client must reassemble a partial frame.
                    int last = op == 1 ? 3 : 0;
                    await s.WriteAsync(f, 0, f.Length - last);
                    if (last > 0) { await Task.Delay(200); await s.WriteAsync(f, f.Length - last, last); }
                }
            }
            catch (Exception) { }
        }

        async Task ServeHttp()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContextAsync throws once Dispose closes the listener, which ends this loop.
                try { c = await http.GetContextAsync(); } catch (Exception) { return; }
                // Each request is answered on its own task, so a long-lived WebSocket does not
                // block HTTP requests.
                _ = Task.Run(() => Answer(c));
            }
        }

        static async Task Answer(HttpListenerContext c)
        {
            try
            {
                if (c.Request.IsWebSocketRequest)
                {
                    var ws = (await c.AcceptWebSocketAsync(null)).WebSocket;
                    var buf = new byte[1024];
                    while (true)
                    {
                        // Each message is taken from a single receive into a 1024-byte buffer.
                        // "push" is answered "pushed", other texts are echoed with "re:", and
                        // "ignore" gets no answer.
                        var r = await ws.ReceiveAsync(buf, default);
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        var text = Encoding.UTF8.GetString(buf, 0, r.Count);
                        if (text != "ignore")
                            await ws.SendAsync(Encoding.UTF8.GetBytes(text == "push" ? "pushed" : "re:" + text), WebSocketMessageType.Text, true, default);
                    }
                }
                // /page and /post answer with 200; every other path gets 404 with the body
                // "missing".
                string path = c.Request.Url.AbsolutePath, answer = "missing";
                if (path == "/page") answer = "hello page";
                else if (path == "/post") answer = new StreamReader(c.Request.InputStream).ReadToEnd();
                else c.Response.StatusCode = 404;
                var bytes = Encoding.UTF8.GetBytes(answer);
                c.Response.OutputStream.Write(bytes);
                c.Response.Close();
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            tcp.Stop();
            http.Close();
        }
    }
}
