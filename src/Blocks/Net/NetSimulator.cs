using System;

namespace Blocks.Net
{
    /// <summary>
    /// A network whose server runs inside the client: messages go to the bound server, and its
    /// answers come back as a connection's would.
    /// </summary>
    public class NetSimulator : NetWorkBase
    {
        private ISimulatorServer server;

        public void BindingServer(ISimulatorServer simulatorServer)
        {
            server = simulatorServer;
            server.SetResponseHandler(OnResponse);
        }

        /// <summary>
        /// Nothing to connect: onDone runs at once.
        /// </summary>
        public override void Dial(string ip, int port, string args, Action onDone)
        {
            if (onDone != null)
            {
                onDone();
            }
        }

        public override void SendMessage(uint opcode, byte[] bytes)
        {
            if (server != null)
            {
                server.OnReceiveRequest(opcode, bytes);
            }
        }
    }
}
