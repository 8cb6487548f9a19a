/*
 * Bridges networking to Lua. Init stores three Lua callbacks, disposes and destroys every tracked
 * network and every NetWorkBase in the scene, then resets NetWrapper and registers private
 * handlers that forward responses, warnings and global errors to those callbacks. CreateNetWork
 * and CreateSimluator add tagged sessions to a shared list, and the tag-based calls search that
 * list in order. The HTTP helpers report to Lua as (status, text), or as -1 with an error on
 * failure.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XLua;
using Blocks.Core;
using Blocks.Net;
using BestHTTP;
using UnityEngine.Networking;
using IO = System.IO;
namespace Blocks.Lua {
    [LuaCallCSharp (GenFlag.No)]
    public static class LuaNet {

        /// <summary>
        /// Tags are not checked for uniqueness. DialNetWork, GetNetAvaliable and TcpBufferSize use
        /// the first match, while Disconnect and DisposeTcp act on every match.
        /// </summary>
        static List<NetWorkBase> networks = new List<NetWorkBase> ();

        static LuaFunction responsefunc;
        static LuaFunction globalErrorFunc;
        static LuaFunction warningFunc;
        /// <summary>
        /// Can be called again to reset. It must run before any response arrives, because
        /// LuaOnResponse calls responsefunc without a null check.
        /// </summary>
        static public void Init (LuaFunction _responsefunc, LuaFunction _warningFunc, LuaFunction _errorFunc) {

            responsefunc = _responsefunc;

            warningFunc = _warningFunc;

            globalErrorFunc = _errorFunc;

            for (int i = 0; i < networks.Count; i++) {
                var item = networks[i];
                if (item != null) {
                    item.Dispose ();
                    item.Destroy ();
                }
            }

            networks.Clear ();

            // Also tears down NetWorkBase objects in the scene that are not in the list.
            var sceneNetworks = GameObject.FindObjectsOfType<NetWorkBase> ();
            for (int i = 0; i < sceneNetworks.Length; i++) {
                if (sceneNetworks[i] != null) {
                    sceneNetworks[i].Dispose ();
                    sceneNetworks[i].Destroy ();
                }
            }

            // NetWrapper is reset before the handlers are registered, so the fresh wrapper holds
            // these handlers.
            NetWrapper.Init ();
            NetWrapper.RegisterResponseHandler (LuaOnResponse);
            NetWrapper.RegisterWarningHandler (LuaOnNetWarning);
            NetWrapper.SetGlobalNetErorrHandler (GloabalNetWorkErrorHandler);
        }

        static public void SetNetTimeOut (float time) {
            NetWrapper.RequestTimeOut = time;
        }

        static public void SetNetWarningTime (float time) {
            NetWrapper.RequestWarningTime = time;
        }

        /// <summary>
        /// Only the first network with the tag is made current in NetWrapper and dialed. An unknown
        /// tag does nothing, and func is never called.
        /// </summary>
        static public void DialNetWork (string tag, string ip, int port, string args, LuaFunction func) {
            for (int i = 0; i < networks.Count; i++) {
                if (networks[i].sessionTag == tag) {
                    NetWrapper.Load (networks[i]);
                    networks[i].Dial (ip, port, args, () => {
                        if (func != null) {
                            func.Call ();
                        }
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// The int must be a NetWorkMethod value. Each call makes a new GameObject named "NetWork_"
        /// plus the tag.
        /// </summary>
        static public NetWork CreateNetWork (int method, string tag) {
            var netObj = new GameObject ("NetWork_" + tag);
            var net = netObj.AddComponent<NetWork> ();
            net.method = (NetWorkMethod) method;
            net.sessionTag = tag;
            if (!networks.Contains (net)) {
                networks.Add (net);
            }
            return net;
        }

        /// <summary>
        /// Returns false when no network has the tag, or when the first match is not a NetWork (for
        /// example a NetSimulator), since the cast then gives null.
        /// </summary>
        static public bool GetNetAvaliable (string tag) {
            NetWork net = null;
            foreach (var item in networks) {
                if (item.sessionTag == tag) {
                    net = item as NetWork;
                    break;
                }
            }
            return net != null && net.Avaliable ();
        }

        /// <summary>
        /// Same as CreateNetWork, but makes a NetSimulator named "NetSimluator_" plus the tag.
        /// </summary>
        static public NetSimulator CreateSimluator (int method, string tag) {
            var netObj = new GameObject ("NetSimluator_" + tag);
            var net = netObj.AddComponent<NetSimulator> ();
            net.method = (NetWorkMethod) method;
            net.sessionTag = tag;
            if (!networks.Contains (net)) {
                networks.Add (net);
            }
            return net;
        }

        static public void SendMessage (NetWorkBase net, uint opcode, byte[] message) {
            NetWrapper.SendMessage (net, opcode, message);
        }

        static public void SendRequest (NetWorkBase net, uint opcode, byte[] message, LuaFunction callback, uint rescode) {

            // The error enum is passed to Lua as an int, followed by the response bytes.
            NetWrapper.SendRequest (net, opcode, message, (NetError err, byte[] res) => { callback.Call ((int) err, res); }, rescode);

        }

        /// <summary>
        /// Unlike SendRequest, this sets the timeout, warning time and repeat flag for this one
        /// request.
        /// </summary>
        static public void SendRawRequest (NetWorkBase net, uint opcode, uint rescode, byte[] message, LuaFunction callback, float timeOut, float warningTime, bool forbidRepeat) {

            NetWrapper.NetRequest req = new NetWrapper.NetRequest ();
            req.opCode = opcode;
            req.resCode = rescode;
            req.data = message;
            req.resWithError = (NetError err, byte[] res) => { callback.Call ((int) err, res); };
            req.timeOut = timeOut;
            req.warningTime = warningTime;
            req.forbidRepeat = forbidRepeat;
            NetWrapper.SendRequest (net, req);
        }

        static private void LuaOnNetWarning (bool trigger) {
            if (warningFunc != null) {
                warningFunc.Call (trigger);
            }
        }

        /// <summary>
        /// Returns true only when Lua returns exactly one value and that value is true. Returning
        /// nothing counts as false.
        /// </summary>
        static private bool LuaOnResponse (uint opcode, NetError netError, byte[] bytes) {

            var ret = responsefunc.Call (opcode, (int) (netError), bytes);
            return ret.Length == 1 && (bool) ret[0];
        }

        static private void GloabalNetWorkErrorHandler (NetError netError, uint opCode, byte[] data) {
            if (globalErrorFunc != null) {
                globalErrorFunc.Call ((int) netError, opCode, data);
            }
        }

        static public void Disconnect (string tag) {
            for (int i = 0; i < networks.Count; i++) {
                if (networks[i].sessionTag == tag) {
                    networks[i].Close ();
                }
            }
        }

        /// <summary>
        /// An empty or null tag disposes every TCP network; otherwise every network with the tag is
        /// disposed, whatever its method.
        /// </summary>
        static public void DisposeTcp (string tag = null) {
            if (string.IsNullOrEmpty (tag)) {
                for (int i = 0; i < networks.Count; i++) {
                    if (networks[i].method == NetWorkMethod.TCP) {
                        networks[i].Dispose ();
                    }
                }
            } else {
                for (int i = 0; i < networks.Count; i++) {
                    if (networks[i].sessionTag == tag) {
                        networks[i].Dispose ();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first match's buffer size, or 0 when nothing matches.
        /// </summary>
        static public int TcpBufferSize (string tag = null) {
            if (string.IsNullOrEmpty (tag)) {
                for (int i = 0; i < networks.Count; i++) {
                    if (networks[i].method == NetWorkMethod.TCP) {
                        return networks[i].GetBufferSize ();
                    }
                }
            } else {
                for (int i = 0; i < networks.Count; i++) {
                    if (networks[i].sessionTag == tag) {
                        return networks[i].GetBufferSize ();
                    }
                }
            }
            return 0;
        }

        static public void BindSimulatorServer (NetSimulator netSim, ISimulatorServer server) {
            netSim.BindingServer (server);
        }

        /// Http
        /// Besthttp
        static public void GetBestHttpRequest (string url, LuaFunction callback) {
            // The URL and the response are logged at error level on every call. With no response
            // (no connection, timeout) Lua gets -1 and nil, as the Unity requests below give -1.
            Debug.LogError (url);
            HTTPRequest req = new HTTPRequest (new System.Uri (url), (request, response) => {
                if (response == null) {
                    callback.Call (-1, null);
                    return;
                }
                Debug.LogError (response.StatusCode + " " + response.DataAsText);
                callback.Call (response.StatusCode, response.DataAsText);
            });
            req.Send ();
        }

        /// Unity
        static public void GetHttpRequest (string url, LuaFunction callback) {
            // The coroutine runs on CoroutineManager.I, so that object must exist.
            Core.CoroutineManager.I.StartCoroutine (IGetHttpRequest (url, callback));
        }

        static IEnumerator IGetHttpRequest (string url, LuaFunction callback) {
            // The using declaration disposes the request when the coroutine ends, including at
            // yield break.
            using var request = UnityWebRequest.Get (url);

            yield return request.SendWebRequest ();

            // An HTTP error status such as 404 also counts here, so Lua gets -1 and the error
            // text, not the status code.
            if (request.isHttpError || request.isNetworkError) {
                callback.Call (-1, request.error);
                yield break;
            }
            callback.Call (request.responseCode, request.downloadHandler.text);
        }

        static public void PostHttpRequest (string url, LuaTable table, LuaFunction callback) {
            Core.CoroutineManager.I.StartCoroutine (IPostHttpRequest (url, table, callback));
        }

        static IEnumerator IPostHttpRequest (string url, LuaTable table, LuaFunction callback) {
            // The Lua table's pairs are copied into a form that is posted as fields.
            Dictionary<string, string> form = new Dictionary<string, string> ();
            table.ForEach<string, string> ((k, v) => {
                if (!form.ContainsKey (k)) {
                    form.Add (k, v);
                }
            });
            using var request = UnityWebRequest.Post (url, form);
            yield return request.SendWebRequest ();

            if (request.isHttpError || request.isNetworkError) {
                callback.Call (-1, request.error);
                yield break;
            }
            callback.Call (request.responseCode, request.downloadHandler.text);
        }

        static public void PostHttpRequest (string url, string postData, LuaFunction callback) {
            Core.CoroutineManager.I.StartCoroutine (IPostHttpRequest (url, postData, callback));
        }

        static IEnumerator IPostHttpRequest (string url, string postData, LuaFunction callback) {
            using var request = UnityWebRequest.Post (url, postData);
            yield return request.SendWebRequest ();

            if (request.isHttpError || request.isNetworkError) {
                callback.Call (-1, request.error);
                yield break;
            }
            callback.Call (request.responseCode, request.downloadHandler.text);
        }
    }
}
