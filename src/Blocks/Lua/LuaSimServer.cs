/*
 * Lets Lua act as an in-process server. Incoming requests go to a Lua callback as (opcode, data),
 * and SendMessage passes replies to the response handler with NetError.OK. Until
 * SetResponseHandler is called, SendMessage drops replies.
 */
using Blocks.Net;
using UnityEngine;
using XLua;

namespace Blocks.Lua
{
    [LuaCallCSharp(GenFlag.No)]
    public class LuaSimServer : ISimulatorServer
    {
        private LuaFunction onReveiveFunc;
        private NetResponseHandler responseHandler;
        
        public LuaSimServer(LuaFunction onReceiveFunc)
        {
            onReveiveFunc = onReceiveFunc;
        }

        public static LuaSimServer CreateServer(LuaFunction onReceiveFunc)
        {
            return new LuaSimServer(onReceiveFunc);
        }
        
        public void OnReceiveRequest(uint opcode, byte[] data){
            if (onReveiveFunc != null) {
                onReveiveFunc.Call(opcode, data);
            }
        }
        
        public void SendMessage(uint opcode, byte[] data){
            if (responseHandler != null) {
                responseHandler(opcode, NetError.OK, data);
            }
        }

        public void SetResponseHandler(NetResponseHandler handler)
        {
            responseHandler = handler;
        }
    }
}
