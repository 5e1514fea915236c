// Stand-in for the NetCoreServer package (not served here): the WebSocket server members the pen server uses,
// handed on to WebSocketSharp's server. Each connection gets a session from CreateSession(); its frames,
// pings and close reach the session's OnWs* methods, and the server's OnConnected/OnDisconnected.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace NetCoreServer
{
    public class HttpRequest
    {
        /// <summary>
        /// Only the URL is filled in, while NetCoreServer's HttpRequest also carries the method,
        /// headers and body.
        /// </summary>
        public string Url { get; internal set; }
    }

    public abstract class TcpSession
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    public class WsSession : TcpSession
    {
        internal Behavior behavior;

        public WsServer Server { get; }

        public bool IsConnected => behavior != null && behavior.Socket.ReadyState == WebSocketState.Open;

        public WsSession(WsServer server)
        {
            Server = server;
        }

        public bool SendBinaryAsync(byte[] buffer, long offset, long size)
        {
            if (!IsConnected)
                return false;
            byte[] data = new byte[size];
            Array.Copy(buffer, offset, data, 0, size);
            // WebSocketSharp's Send blocks until the frame is written, unlike NetCoreServer's
            // SendBinaryAsync, which queues the data and returns.
            behavior.Socket.Send(data);
            return true;
        }

        /// <summary>
        /// WebSocketSharp answers every ping with its pong itself, so there is nothing more to send.
        /// </summary>
        public bool SendPongAsync(byte[] buffer, long offset, long size)
        {
            return IsConnected;
        }

        public bool Close(int status)
        {
            if (behavior == null)
                return false;
            behavior.Socket.CloseAsync((ushort)status, "");
            return true;
        }

        public virtual void OnWsConnected(HttpRequest request) { }
        public virtual void OnWsDisconnected() { }
        public virtual void OnWsPing(byte[] buffer, long offset, long size) { }
        /// <summary>
        /// Nothing here calls OnWsPong, unlike NetCoreServer, which raises it for each received
        /// pong.
        /// </summary>
        public virtual void OnWsPong(byte[] buffer, long offset, long size) { }
        public virtual void OnWsReceived(byte[] buffer, long offset, long size) { }
        protected virtual void OnError(SocketError error) { }
        internal void Error(SocketError error) => OnError(error);
    }

    internal class Behavior : WebSocketBehavior
    {
        internal WsServer server;
        private WsSession session;

        internal WebSocket Socket => Context.WebSocket;

        protected override void OnOpen()
        {
            session = server.Open(this);
            session.OnWsConnected(new HttpRequest { Url = Context.RequestUri.ToString() });
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // An empty buffer replaces the ping's payload, which NetCoreServer passes to OnWsPing.
            if (e.IsPing)
                session.OnWsPing(new byte[0], 0, 0);
            else
                session.OnWsReceived(e.RawData, 0, e.RawData.Length);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            if (session == null)
                return;
            session.OnWsDisconnected();
            server.Closed(session);
            session = null;
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            // Every error arrives as the generic SocketError.SocketError, while NetCoreServer
            // passes the actual socket error.
            session?.Error(SocketError.SocketError);
        }
    }

    public class WsServer
    {
        private readonly WebSocketServer server;

        public ConcurrentDictionary<Guid, TcpSession> Sessions { get; } = new ConcurrentDictionary<Guid, TcpSession>();

        public long ConnectedSessions => Sessions.Count;

        public bool OptionReuseAddress { get; set; }

        /// <summary>
        /// Kept for the caller; WebSocketSharp's listener sets its own backlog.
        /// </summary>
        public int OptionAcceptorBacklog { get; set; }

        public WsServer(IPAddress address, int port)
        {
            server = new WebSocketServer(address, port);
            server.AddWebSocketService<Behavior>("/", b => { b.server = this; b.EmitOnPing = true; });
        }

        public bool Start()
        {
            server.ReuseAddress = OptionReuseAddress;
            try
            {
                server.Start();
            }
            catch (Exception)
            {
                OnError(SocketError.AddressAlreadyInUse);
                return false;
            }
            return true;
        }

        public bool Stop()
        {
            if (!server.IsListening)
                return false;
            server.Stop();
            return true;
        }

        public TcpSession FindSession(Guid id)
        {
            Sessions.TryGetValue(id, out TcpSession session);
            return session;
        }

        internal WsSession Open(Behavior behavior)
        {
            WsSession session = (WsSession)CreateSession();
            session.behavior = behavior;
            Sessions[session.Id] = session;
            OnConnected(session);
            return session;
        }

        internal void Closed(WsSession session)
        {
            Sessions.TryRemove(session.Id, out _);
            OnDisconnected(session);
        }

        protected virtual TcpSession CreateSession() => new WsSession(this);
        protected virtual void OnConnected(TcpSession session) { }
        protected virtual void OnDisconnected(TcpSession session) { }
        protected virtual void OnError(SocketError error) { }
    }
}
