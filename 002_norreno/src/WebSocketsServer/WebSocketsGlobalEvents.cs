/*
 * Delegate signatures for connection, received-data and disconnection events: the first gets a
 * login name, the others a sender and message.
 */
using System;

namespace WebSocketsServer
{
    public delegate void NewConnection_EventHandler(string loginName, EventArgs args);
    public delegate void DataReceive_EventHandler(object sender, string message, EventArgs args);
    public delegate void Disconncetion_EventHandler(object sender, string message, EventArgs args);
}
