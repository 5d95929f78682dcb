/*
 * Event data carrying the Client that connected; the constructor sets it once and it is read-only
 * from outside.
 */
using System;

namespace TCPServer.Server
{
    class ClientConnectEventArgs : EventArgs
    {
        public Client ConnectedClient { get; private set; }

        public ClientConnectEventArgs(Client c)
        {
            ConnectedClient = c;
        }
    }
}
