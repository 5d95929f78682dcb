/*
 * Pairs a Client with its Client.StateObject for a received message, both set once in the
 * constructor. Unlike ClientConnectEventArgs, it does not derive from EventArgs.
 */
namespace TCPServer.Server
{
    class ClientMsgReceivedEventArgs
    {
        public Client ConnectedClient { get; private set; }
        public Client.StateObject State { get; private set; }

        public ClientMsgReceivedEventArgs(Client c, Client.StateObject state)
        {
            ConnectedClient = c;
            State = state;
        }
    }
}
