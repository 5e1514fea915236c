/*
 * Connects one device id to the WebSocket server at _Util.WSServerPath and relays traffic both
 * ways. On open it sends 0xAB 0xBA followed by six bytes of mac, the 8-byte registration form
 * EchoSession accepts. Each incoming message is copied to unmanaged memory for
 * PenCtrl.NotifyDataDelegateImpl and freed after the call. connect must run before sendPkt or
 * disconnect, because mWebSocket is null until then.
 */
using System;
using System.Linq;
using BribeDor;
using _Util = BribeDor.Util;

using WebSocketSharp;



namespace evvoria
{
  internal class WSClient
  {
    public WSClient(ulong mac)
    {
      this.mac = mac;
    }

    public void sendPkt(byte[] pkt)
    {
      if(this.mWebSocket.IsAlive)
        this.mWebSocket.Send(pkt);
    }

    public void disconnect()
    {
      if(this.mWebSocket.IsAlive)
        this.mWebSocket.Close();
    }

    public void connect()
    {
      // The low 48 bits of mac, most significant byte first on a little-endian host.
      byte[] macBytes = BitConverter.GetBytes(mac).Take(6).Reverse().ToArray();
      mWebSocket = new WebSocket(_Util.WSServerPath);
      this.mWebSocket.OnOpen += delegate(object sender, EventArgs e)
      {
        byte[] header = new byte[]
        {
                    171,
                    186
        };
        byte[] bytes = header.Concat(macBytes).ToArray();
        this.mWebSocket.Send(bytes);
      };
      mWebSocket.OnMessage += delegate (object sender, MessageEventArgs e)
      {
        nint handle = System.Runtime.InteropServices.Marshal.AllocHGlobal(e.RawData.Length);
        System.Runtime.InteropServices.Marshal.Copy(e.RawData, 0, handle, e.RawData.Length);
        PenCtrl.Instance.NotifyDataDelegateImpl(this.mac, handle, e.RawData.Length);
        // The memory is freed as soon as the call returns, so the handle is valid only during that
        // call.
        System.Runtime.InteropServices.Marshal.FreeHGlobal(handle);
        Console.WriteLine(e.Data);

      };
      this.mWebSocket.OnError += delegate(object sender, WebSocketSharp.ErrorEventArgs e)
      {
        Console.WriteLine("[WebSocket Error] {0}", e.Message);
      };
      this.mWebSocket.OnClose += delegate(object sender, CloseEventArgs e)
      {
        Console.WriteLine("[WebSocket Close ({0})] {1}", e.Code, e.Reason);
      };
      this.mWebSocket.Connect();
    }

    public WebSocket mWebSocket;

    private ulong mac;
  }
}
